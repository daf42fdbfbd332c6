/*
 * Drives a per-frame simulation that hangs under one GameObject: Update advances its own clock by
 * the clamped frame delta, then steps clouds, wildlife and canopy colour in that order. Wildlife
 * habitat is rebuilt from the world's plant index in slices of about 0.2 ms spread across frames.
 * Each plant's result is cached and folded into a 64-bit signature, and the plants go to Wildlife
 * only when that signature changes. An owl visit starts at most once per window, on the nearest
 * tall tree with a limb to sit on, and a short scripted arrival lands up to three birds on given
 * wall perches. Canopy colour quads are built per world index, shared with a snapshot preparation
 * step through a lock and a weak table, and uploaded as one mesh whenever their hash changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using Newtonsoft.Json.Linq;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Torlavex.Live {
/// <summary>
/// Made only through Attach, which sets the site, view, ground sampler, camera and daylight source
/// before the first Update; Update returns at once while view is null.
/// </summary>
public sealed class LivingWorld : MonoBehaviour, ILivingWorld {
    /// <summary>
    /// Least gap between the start of one wildlife rebuild and the start of the next; the first
    /// build starts without waiting.
    /// </summary>
    const float WildlifeRebuildSeconds = 10f;
    /// <summary>Largest <c>Time.deltaTime</c> the simulation accepts, so clouds and wildlife flight never lurch after a hitch.</summary>
    public const float MaxFrameSeconds = 0.05f;
    /// <summary>Holds every living-world simulation in place. The viewer, which owns time, sets it.</summary>
    public static bool Paused { get; set; }
    /// <summary>Zero while paused, and otherwise <c>Time.deltaTime</c> clamped to <see cref="MaxFrameSeconds"/> so a hitch cannot lurch the motion.</summary>
    public static float FrameDelta => Paused ? 0f : Mathf.Min(Time.deltaTime, MaxFrameSeconds);
    /// <summary>While set, the mesh clouds are not built.</summary>
    public static bool VolumetricCloudsActive = true;
    /// <summary>
    /// Shader globals shared by every material: the cloud shadow footprints, their strength, and
    /// the canopy daylight.
    /// </summary>
    static readonly int CloudFootprintsId = Shader.PropertyToID("_CloudFootprints");
    static readonly int CloudStrengthId = Shader.PropertyToID("_CloudStrength");
    static readonly int DaylightId = Shader.PropertyToID("_CanopyDaylight");
    /// <summary>
    /// One entry per mesh cloud: its transform, its own material so each cloud fades on its own,
    /// and its starting position.
    /// </summary>
    readonly List<(Transform t, Material m, Vector3 basePos)> clouds = new List<(Transform,Material,Vector3)>();
    /// <summary>
    /// One footprint per cloud, sized to the nine clouds BuildClouds makes; each holds a site-frame
    /// x and z and two extents for the shadow shader.
    /// </summary>
    readonly Vector4[] footprints = new Vector4[9];
    /// <summary>
    /// The plants last handed to Wildlife; rebuilt only in FinishWildlife when the signature
    /// changes, and read by the owl perches and WildlifeFocus.
    /// </summary>
    readonly List<Wildlife.Plant> habitatPlants = new List<Wildlife.Plant>();
    /// <summary>
    /// Scratch buffers that view.PlantPerches fills for one plant at a time; four perches and two
    /// blooms match the tree's perch0..perch3 and bloom0..bloom1 slots.
    /// </summary>
    readonly Vector3[] perchPoints = new Vector3[4];
    readonly Vector3[] bloomPoints = new Vector3[2];
    (long log, long shape) wildlifeStamp = WorldStamp.None;
    /// <summary>
    /// Gate birds of the current run; an empty list means no run, and UpdateGateBirds is then
    /// skipped.
    /// </summary>
    readonly List<GateBird> gateBirds = new List<GateBird>();
    /// <summary>
    /// Poses for this frame and the frame before, rebuilt every frame and passed together to
    /// SetEventCreatures.
    /// </summary>
    readonly List<Wildlife.NearCreature> gateNow = new List<Wildlife.NearCreature>();
    readonly List<Wildlife.NearCreature> gateBefore = new List<Wildlife.NearCreature>();
    /// <summary>
    /// Per gate bird: the value used as its plan's species, seconds before it sets off, seconds of
    /// flight in, height above the perch it starts from, and the yaw added to face the eye. The
    /// last bird lands latest, at 0.35 + 1.25 = 1.6 s, which is GateBirdsLandBy.
    /// </summary>
    static readonly (uint hash, float delay, float flight, float height, float turn)[] GateBirdSpecs = {
        (7u, 0f, 1.15f, 3.2f, 1.3f),
        (5u, 0.2f, 1.2f, 3f, -1.4f),
        (6u, 0.35f, 1.25f, 3.6f, -1.15f)
    };
    /// <summary>
    /// Time.unscaledTime when the run began, or -1 when no run is going; elapsed time is measured
    /// from here, so Time.timeScale does not slow the birds.
    /// </summary>
    float gateBirdsStart = -1f;
    /// <summary>
    /// Limits the ambience dip to once per run, on the first landing.
    /// </summary>
    bool gateDipPlayed;
    /// <summary>
    /// Mutable per-bird state; it is a class, so the foreach loops in StopGateBirds and
    /// UpdateGateBirds can change each bird in place.
    /// </summary>
    sealed class GateBird {
        public WildlifeFlight.ArrivalPlan Plan;
        public float Delay;
        public bool Landed;
        public WildlifeFlight.Pose LastPose;
    }
    /// <summary>
    /// Decor version the last build started from; -1 forces the first build.
    /// </summary>
    int wildlifeDecor = -1;
    /// <summary>
    /// Scratch buffer shared by every FindFeeding call: open candidate points are written from
    /// index 0, and only the first 'seen' entries are read.
    /// </summary>
    static readonly Vector2[] feedingTries = new Vector2[10];
    /// <summary>
    /// Most qualifying candidate pairs FindFeeding walks before it gives up on a plant.
    /// </summary>
    const int FeedingPairs = 6;
    readonly List<DecorSpace.Body> decorWalk = new List<DecorSpace.Body>();
    /// <summary>
    /// Ids that Forget collects before removing them, since a dictionary cannot be changed while
    /// its keys are being enumerated.
    /// </summary>
    readonly List<string> forgotten = new List<string>();
    /// <summary>
    /// Plants gathered by the running build; they become habitatPlants only in FinishWildlife.
    /// </summary>
    readonly List<Wildlife.Plant> pendingPlants = new List<Wildlife.Plant>();
    /// <summary>
    /// Per-record habitat from the last finished build. A new build fills nextHabitatCache and
    /// swaps it in at the end, so records no longer in the index drop out.
    /// </summary>
    Dictionary<PlantIndex.Plant, HabitatEntry> habitatCache = new Dictionary<PlantIndex.Plant, HabitatEntry>();
    /// <summary>
    /// What AddHabitat computed for a plant, plus the inputs, perch state and ground version, that
    /// decide whether the next build may reuse it.
    /// </summary>
    struct HabitatEntry {
        public (bool perched, float height, Vector3 at)? perchState;
        public Wildlife.Plant plant;
        public float height;
        public int perches;
        public int blooms;
        public int groundVersion;
        /// <summary>
        /// The owl perch point with w = 1, or all zero when the plant offers none; w &gt; 0 is the
        /// test used for presence.
        /// </summary>
        public Vector4 owlPerch;
    }
    /// <summary>
    /// Fence version the owl perches were built from; -1 forces a rebuild on the next
    /// UpdateWildlife.
    /// </summary>
    int owlFenceVersion = -1;
    /// <summary>
    /// Owl perch points of tree plants from the last finished build, and beside it the list for the
    /// build in progress.
    /// </summary>
    readonly List<Vector4> owlTrees = new List<Vector4>();
    readonly List<Vector4> pendingOwlTrees = new List<Vector4>();
    /// <summary>Where the owl can settle: a tree's limb, a post's top, open ground, a roof, or a rock.</summary>
    readonly List<OwlFlight.Perch> owlPerches = new List<OwlFlight.Perch>();
    /// <summary>Every tree tall enough for the owl, with its staged height, and the list being built beside it.</summary>
    List<(PlantIndex.Plant plant, float height)> pueoTrees = new List<(PlantIndex.Plant, float)>();
    /// <summary>
    /// Filled by ConsiderPueoTree during a build and swapped with pueoTrees at its end, so readers
    /// always see a complete list.
    /// </summary>
    List<(PlantIndex.Plant, float)> pendingPueoTrees = new List<(PlantIndex.Plant, float)>();
    /// <summary>
    /// pueoTreesVersion at the last owl scan; -1 means scan again.
    /// </summary>
    int pueoScanVersion = -1;
    Vector3 pueoScanLook;
    /// <summary>
    /// Time after which the owl of an ending Dev visit may be hidden; infinite when no Dev visit is
    /// ending.
    /// </summary>
    float pueoDevHideFrom = float.PositiveInfinity;
    CellLocator cellLocator;
    Func<float, float, bool> openGround;
    Func<float, float, float> groundY;
    /// <summary>
    /// Per plant id: the position and ground version its feeding walk was found for, and the tree
    /// that holds the walk; the walk is reused only while all three still match.
    /// </summary>
    readonly Dictionary<string, (float x, float z, int version, WildlifeFlight.Tree walk)> plantFeeding = new Dictionary<string, (float,float,int,WildlifeFlight.Tree)>();
    /// <summary>The ground height under each plant, cached by its point.</summary>
    readonly Dictionary<string, Vector3> plantGround = new Dictionary<string, Vector3>();
    /// <summary>
    /// Shared empty result for a plant whose species has no displayed colour.
    /// </summary>
    static readonly PlantSignals NoSignals = new PlantSignals { Quads = Array.Empty<(Vector3 center, float radius, int part, float phase, Color color)>() };
    /// <summary>
    /// UV corner order for each canopy quad's four vertices, matching the two triangles (0,1,2) and
    /// (0,2,3).
    /// </summary>
    static readonly Vector2[] Corners = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
    WorldView view;
    PlantEcology ecology;
    Torlavex.World.SiteData site;
    Func<float, float, float> standY;
        Camera viewCamera;
        Func<Vector3> orbitTarget;
        Func<float> daylight;
        /// <summary>The hour of the day, so the owl visits in the evening rather than in the morning.</summary>
        public Func<float> Hour { get; set; }
        Transform cloudRoot;
        float time;
        /// <summary>
        /// Clock time before which no new wildlife build may start.
        /// </summary>
        float nextWildlifeBuild;
        Wildlife wildlife;
    SpeciesCatalog catalog;
    /// <summary>Set when the site's wildlife criteria are missing, so the failure notice is shown and cleared with this view.</summary>
    bool criteriaMissing;
    /// <summary>
    /// Index of the build in progress, or null between builds; buildNext and decorNext are its
    /// cursors into the plants and the decor bodies.
    /// </summary>
    PlantIndex buildIndex;
    int buildNext;
    int decorNext;
    /// <summary>
    /// Set once a slice has gathered every plant; the next slice runs only FinishWildlife, which
    /// keeps that work out of the gathering slice.
    /// </summary>
    bool finishPending;
    /// <summary>
    /// Signature of the plants last handed to Wildlife; null until the first finish, so the first
    /// signature always differs.
    /// </summary>
    ulong? wildlifeSignature;
    ulong pendingSignature;
    int pendingRestored;
    /// <summary>
    /// Stopwatch ticks spent on the build in progress, summed over its slices.
    /// </summary>
    long buildTicks;
    /// <summary>
    /// Habitat cache being filled by the build in progress.
    /// </summary>
    Dictionary<PlantIndex.Plant, HabitatEntry> nextHabitatCache;
    OwlPerches.RoofSearch roofSearch;
        /// <summary>A search for roof perches running away from the main thread; setting it disposes the previous one.</summary>
        public OwlPerches.RoofSearch RoofSearch { get => roofSearch; set { roofSearch?.Dispose(); roofSearch = value; } }
        /// <summary>
        /// Roof points from the last finished roof search; null until one finishes.
        /// </summary>
        public IReadOnlyList<Vector3> RoofPerches { get; private set; }
        /// <summary>The least height a tree needs for the owl to visit it.</summary>
        public const float PueoTreeMinHeight = 3f;
        /// <summary>The owl leaves once the light falls below this.</summary>
        public const float PueoLeaveDaylight = 0.15f;
        /// <summary>A Dev visit stays this long, on a deadline rather than on the light.</summary>
        public const float PueoDevSit = 30f;
        /// <summary>The seconds after a Dev visit's departure before the owl may be hidden once out of view.</summary>
        public const float PueoDevAfter = 6f;
        /// <summary>How far from its tree an owl with no position yet enters from.</summary>
        const float PueoEntryDistance = 36f;
        const float PueoEntryHeight = 7f;
        /// <summary>
        /// Index from the last finished build, used to tell whether the visited tree still exists.
        /// </summary>
        PlantIndex pueoIndex;
        string pueoVisitId;
        /// <summary>A Dev visit ignores the nearest-tree cap, the daylight, and the time of day.</summary>
        bool pueoVisitForced;
        /// <summary>A visit has started this dusk, so it does not start another.</summary>
        bool pueoDuskVisited;
        /// <summary>The lack of a tree has been logged this dusk, so it is not logged on every scan.</summary>
        bool pueoNoTreeLogged;
        /// <summary>
        /// PueoSeated stored once as a delegate, so NearestPueoTree does not allocate a new one on
        /// each call.
        /// </summary>
        Func<PlantIndex.Plant, bool> seatedTree;
        /// <summary>
        /// Bumped whenever pueoTrees is swapped in, so the owl scan notices the new list.
        /// </summary>
        int pueoTreesVersion;
        public IReadOnlyList<(PlantIndex.Plant plant, float height)> PueoTrees => pueoTrees;
        public string PueoVisitId => pueoVisitId;
        /// <summary>Points on rocks the owl can sit on, kept current by the host.</summary>
        public IReadOnlyList<Vector3> RockPerches { get; set; }
        /// <summary>
        /// Rock check that takes a site point and a radius; OpenGround asks it with 0.4 m.
        /// </summary>
        public Func<float, float, float, bool> RockNear { get; set; }
    /// <summary>
    /// Room held back for decor perch plants whenever any decor exists.
    /// </summary>
    const int DecorTopRoom = 256;
    /// <summary>
    /// Most habitat plants AddHabitat gathers: 4096 with no decor items, otherwise 4096 - 256 =
    /// 3840, which leaves the rest for decor tops.
    /// </summary>
    public static int PlantRoom(int items) => items > 0 ? 4096 - DecorTopRoom : 4096;

    /// <summary>
    /// Null until the Wildlife exists; after that, its butterfly and bird counts.
    /// </summary>
    public (int butterflies, int birds)? Pollinators {
        get {
            var creatures = Creatures;
            if (creatures == null) return null;
            return (creatures.ButterflyCount, creatures.BirdCount);
        }
    }
    public FirstArrivals Arrivals { get; private set; }
    public WildlifeEvents Events { get; private set; }
    public int GateBirdsActive => gateBirds.Count;
    /// <summary>
    /// Set each frame from the dusk curve in UpdateWildlife; starts at 1.
    /// </summary>
    public float BirdActivity { get; private set; } = 1f;

    /// <summary>
    /// Recreates the arrival and event drivers from the current site, view and catalog, clearing
    /// any earlier criteria notice first. Both drivers get the ground sampler, and Events also gets
    /// a standing-height version of it.
    /// </summary>
    void MakeWildlife() {
        criteriaMissing = false;
        FailureNotice.Clear("wildlife-criteria");
        Arrivals = FirstArrivals.Create(site, view, ecology, viewCamera, orbitTarget, catalog);
        if (Arrivals != null) Arrivals.GroundY = groundY;
        Events = WildlifeEvents.Create(site, view, ecology, viewCamera, orbitTarget, catalog);
        if (Events != null) {
            Events.GroundY = groundY;
            Events.StandY = DrawnGround.Standing(groundY);
        }
        // Criteria count as missing only when the site has a directory yet neither driver could be
        // made; a site without a directory is not reported.
        criteriaMissing = site?.Directory != null && Arrivals == null && Events == null;
        // While the component is inactive the notice is cleared again; OnEnable reports it once
        // the component is enabled.
        if (criteriaMissing && !isActiveAndEnabled) FailureNotice.Clear("wildlife-criteria");
    }
    /// <summary>
    /// Shows the criteria notice whenever the component becomes active with criteria missing;
    /// OnDisable and OnDestroy clear it again.
    /// </summary>
    void OnEnable() {
        if (criteriaMissing && site != null)
            FailureNotice.Report("wildlife-criteria", FirstArrivals.MissingCriteriaMessage(site.siteId), null);
    }
    void OnDisable() {
        if (criteriaMissing) FailureNotice.Clear("wildlife-criteria");
    }
    /// <summary>
    /// Stops the current drivers against the existing Wildlife before replacing them; with no
    /// Wildlife yet there is nothing to stop.
    /// </summary>
    public void RemakeWildlife() {
        if (wildlife != null) {
            Arrivals?.Stop(wildlife);
            Events?.Stop(wildlife);
        }
        MakeWildlife();
    }
    public static LivingWorld Attach(Transform parent, Torlavex.World.SiteData site, WorldView view, Func<float, float, float> groundY,
        Camera camera, Func<Vector3> orbitTarget, Func<float> daylight, Material ghostTemplate, SpeciesCatalog catalog = null) {
        // Builds the component under parent and keeps its local placement. The order matters: the
        // fields are set before MakeWildlife and PrepareSignals read them, and mesh clouds are
        // made only while volumetric clouds are off.
        var world = new GameObject("Living world").AddComponent<LivingWorld>();
        world.transform.SetParent(parent, false);
        world.site = site;
        world.view = view;
        world.groundY = groundY;
        world.viewCamera = camera;
        world.orbitTarget = orbitTarget;
        world.daylight = daylight;
        // Uses the view's ecology when there is one, and otherwise makes a new one for the site.
        world.ecology = view?.Ecology ?? new PlantEcology(site);
        world.catalog = catalog;
        world.MakeWildlife();
        world.PrepareSignals();
        if (!VolumetricCloudsActive) world.BuildClouds(ghostTemplate);
        return world;
    }
    /// <summary>
    /// Makes nine clouds of six sphere puffs each. Cloud 0 sits at a fixed point; the others step
    /// round by 2.39 radians at 2900 m out, so cloud 1 is near (1981, -2119). Heights cycle through
    /// 900, 1090 and 1280 m by index.
    /// </summary>
    void BuildClouds(Material ghostTemplate) {
        cloudRoot = new GameObject("Clouds").transform;
        cloudRoot.SetParent(transform, false);
        var sphere = Resources.GetBuiltinResource<Mesh>("Sphere.fbx");
        for (int i = 0; i < 9; i++) {
            float x = i == 0 ? -650f : Mathf.Sin(i * 2.39f) * 2900f;
            float z = i == 0 ? 160f : Mathf.Cos(i * 2.39f) * 2900f;
            Vector3 at = Torlavex.World.SiteFrame.ToUnity(x, 900 + i % 3 * 190, z);
            var cloud = new GameObject($"Cloud {i}").transform;
            cloud.SetParent(cloudRoot, false);
            cloud.localPosition = at;
            // One material per cloud, so UpdateClouds can fade each cloud on its own; it starts at
            // the far-view opacity of 0.008.
            var material = new Material(ghostTemplate) { name = $"Cloud {i}" };
            material.SetColor("_BaseColor", new Color32(255, 254, 250, 255));
            material.SetFloat("_Lit", 1f);
            material.SetFloat("_Opacity", 0.008f);
            material.SetFloat("_Cutoff", 0f);
            material.SetFloat("_Cull", 2f);
            material.renderQueue = 3010;
            for (int j = 0; j < 6; j++) {
                var puff = new GameObject($"Puff {j}");
                puff.transform.SetParent(cloud, false);
                // Puffs are spread 110 m apart along x around the cloud centre, with small y and z
                // offsets.
                puff.transform.localPosition = Torlavex.World.SiteFrame.ToUnity((j - 2.5f) * 110f, Mathf.Sin(j * 1.4f + i) * 24f, Mathf.Cos(j) * 50f);
                // Each puff is 310 m by 120 to 216 m by 220 m, with the y size cycling by j.
                puff.transform.localScale = new Vector3(155f, 60 + j % 3 * 24, 110f) * 2f;
                puff.AddComponent<MeshFilter>().sharedMesh = sphere;
                var renderer = puff.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            clouds.Add((cloud, material, at));
        }
    }
    /// <summary>
    /// Returns 0.85 while the camera is more than 320 m below the cloud and eases to 0.008 by 150 m
    /// below, along a smoothstep. For a cloud at 1090 m and a camera at 800 m, t = 30/170 = 0.18, s
    /// = 0.082, and the result is about 0.78. A cloud between the eye and the orbit target always
    /// gets 0.008.
    /// </summary>
    static float CloudViewOpacity(float cameraHeight, float cloudHeight, bool blocksGround) {
        float t = Mathf.Clamp01((cameraHeight - (cloudHeight - 320f)) / 170f);
        float s = t * t * (3f - 2f * t);
        return blocksGround ? 0.008f : Mathf.Lerp(0.85f, 0.008f, s);
    }
    /// <summary>
    /// Tests whether the segment from camera to target touches an ellipsoid with the given centre
    /// and radii. Both ends are scaled into the ellipsoid's unit-sphere space, the point on the
    /// segment closest to the origin is found by clamping the projection to [0, 1], and the test
    /// passes when that point lies within radius 1. A zero-length segment tests the camera point
    /// alone.
    /// </summary>
    static bool CloudBlocksGround(Vector3 camera, Vector3 target, Vector3 center, Vector3 radii) {
        var start = new Vector3((camera.x - center.x) / radii.x, (camera.y - center.y) / radii.y, (camera.z - center.z) / radii.z);
        var ray = new Vector3((target.x - camera.x) / radii.x, (target.y - camera.y) / radii.y, (target.z - camera.z) / radii.z);
        float length = ray.sqrMagnitude;
        float along = length > 0f ? Mathf.Clamp01(-Vector3.Dot(start, ray) / length) : 0f;
        return (start + ray * along).sqrMagnitude <= 1f;
    }
    /// <summary>
    /// With no mesh clouds, the shadow strength is set to zero and nothing else runs. Otherwise the
    /// whole cloud set drifts along x by up to 1100 m, each cloud's opacity eases toward its view
    /// target, and each footprint is the point where a sun ray through the cloud meets height zero.
    /// </summary>
    void UpdateClouds(float delta) {
        if (cloudRoot == null) {
            Shader.SetGlobalFloat(CloudStrengthId, 0f);
            return;
        }
        cloudRoot.localPosition = new Vector3(Mathf.Sin(time * 0.004f) * 1100f, 0f, 0f);
        Vector3 toSun = RenderSettings.sun != null ? -RenderSettings.sun.transform.forward : Vector3.up;
        Vector3 eye = viewCamera.transform.position;
        for (int i = 0; i < clouds.Count; i++) {
            var (cloud, material, _) = clouds[i];
            Vector3 at = cloud.position;
            float target = CloudViewOpacity(eye.y, at.y, CloudBlocksGround(eye, orbitTarget(), at, new Vector3(520f, 180f, 230f)));
            float current = material.GetFloat("_Opacity");
            // Brightening eases at rate 3 per second, about 5% of the gap per frame at 60 fps. Min
            // snaps straight down to a lower target, so a cloud in the way clears at once.
            material.SetFloat("_Opacity", Mathf.Min(target, Mathf.Lerp(current, target, 1f - Mathf.Exp(-3f * delta))));
            // Moves the cloud along -toSun by its height over toSun.y, which lands at y = 0;
            // toSun.y is held to at least 0.05 so a sun near the horizon cannot push the footprint
            // out without bound.
            var (fx, fz) = Torlavex.World.SiteFrame.FromUnity(at - toSun / Mathf.Max(0.05f, toSun.y) * at.y);
            footprints[i] = new Vector4(fx, fz, 460f, 200f);
        }
        Shader.SetGlobalVectorArray(CloudFootprintsId, footprints);
        // Shadow strength is 0.14 times the daylight value.
        Shader.SetGlobalFloat(CloudStrengthId, daylight() * 0.14f);
    }
    /// <summary>
    /// Advances the wildlife rebuild by one time slice per frame. A new build begins only when the
    /// world stamp or the decor version has changed and the rebuild gap has passed. It then walks
    /// the index's plants, then the decor bodies, and finishes in a later frame. Timing is kept for
    /// the whole build and for the longest slice seen.
    /// </summary>
    void BuildWildlife() {
        long sliceStart = Stopwatch.GetTimestamp();
        // The finish gets a slice of its own and also closes the build's timing, so
        // WildlifeBuildMs covers every slice of that build.
        if (finishPending) {
            finishPending = false;
            FinishWildlife();
            long ticks = Stopwatch.GetTimestamp() - sliceStart;
            buildTicks += ticks;
            WildlifeBuildMs = buildTicks * 1000d / Stopwatch.Frequency;
            WildlifeBuilds++;
            WildlifeSliceMs = Math.Max(WildlifeSliceMs, ticks * 1000d / Stopwatch.Frequency);
            return;
        }
        if (buildIndex == null) {
            var stamp = WorldStamp.Of(view.World);
            int decor = DecorSpace.Active.Version;
            // Nothing to do when neither input has changed; a change that arrives inside the gap
            // waits until nextWildlifeBuild.
            if ((stamp == wildlifeStamp && decor == wildlifeDecor) || time < nextWildlifeBuild) return;
            var cells = WorldCells.Of(view.World);
            // Without cells or a ready index the stamps stay as they are, so the same check runs
            // again next frame.
            if (cells == null || !ecology.TryIndex(cells, out var index)) return;
            wildlifeStamp = stamp;
            wildlifeDecor = decor;
            buildIndex = index;
            buildNext = 0;
            decorNext = 0;
            nextHabitatCache = new Dictionary<PlantIndex.Plant, HabitatEntry>(habitatCache.Count);
            // Resets the running signature to the basis that Mix folds from.
            pendingSignature = 14695981039346656037UL;
            // The very first build sets no gap; every later one holds off the next start for 10 s.
            nextWildlifeBuild = time + (WildlifeBuilds == 0 ? 0f : WildlifeRebuildSeconds);
            pendingPlants.Clear();
            pendingOwlTrees.Clear();
            pendingRestored = 0;
            pendingPueoTrees.Clear();
            buildTicks = 0;
        }
        // Ticks in 0.2 ms. The do-while adds at least one plant per slice even when the budget is
        // already spent.
        long budget = Stopwatch.Frequency / 5000;
        do {
            if (buildNext >= buildIndex.Plants.Count) {
                // Decor perches come after all plants; if the slice runs out partway, the build
                // resumes them next frame from the kept decorNext.
                if (!AddDecorPerches(sliceStart, budget)) break;
                // Drops cached feeding walks and ground heights for ids that are gone from this
                // index.
                Forget(plantFeeding, buildIndex);
                Forget(plantGround, buildIndex);
                (pueoTrees, pendingPueoTrees) = (pendingPueoTrees, pueoTrees);
                // The swap above makes the gathered list current and keeps the old list for reuse
                // as the next pending one; the version bump makes the owl scan run again.
                pueoTreesVersion++;
                pueoIndex = buildIndex;
                buildIndex = null;
                habitatCache = nextHabitatCache;
                finishPending = true;
                break;
            }
            AddHabitat(buildIndex.Plants[buildNext++]);
        } while (Stopwatch.GetTimestamp() - sliceStart <= budget);
        long slice = Stopwatch.GetTimestamp() - sliceStart;
        buildTicks += slice;
        WildlifeSliceMs = Math.Max(WildlifeSliceMs, slice * 1000d / Stopwatch.Frequency);
    }
    /// <summary>True when the plant's feeding ground or the walk between it lies inside decor.</summary>
    static bool FeedingOnDecor(in WildlifeFlight.Tree t) {
        // Checks both feeding points and, when both exist, the 5 by 3 nodes of the walk between
        // them against decor. Unity z is negated into the site frame, and PueoLeaveDaylight (0.15)
        // is passed as Inside's second argument.
        var g0 = t.ground0;
        var g1 = t.ground1;
        if (g0.w > 0 && DecorSpace.Active.Inside(new Vector2(g0.x, -g0.z), PueoLeaveDaylight))
            return true;
        if (g1.w > 0 && DecorSpace.Active.Inside(new Vector2(g1.x, -g1.z), PueoLeaveDaylight))
            return true;
        if (g0.w <= 0 || g1.w <= 0)
            return false;
        for (int i = 0; i < 5; i++)
            for (int j = 0; j < 3; j++) {
                Vector3 p = WildlifeFlight.WalkNode(in t, i, j);
                if (DecorSpace.Active.Inside(new Vector2(p.x, -p.z), PueoLeaveDaylight))
                    return true;
            }
        return false;
    }
    /// <summary>Adds every open, wide enough decor top that birds may use as a perch-only plant, over
    /// one time slice. Returns false when the slice ran out before the last body.</summary>
    bool AddDecorPerches(long sliceStart, long budget) {
        // Bodies are copied once at the start, so the walk keeps the same list across slices.
        if (decorNext == 0) {
            decorWalk.Clear();
            decorWalk.AddRange(DecorSpace.Active.Bodies);
        }
        while (decorNext < decorWalk.Count) {
            var b = decorWalk[decorNext++];
            uint hb = GoatLook.Hash(b.Key);
            for (int j = 0; j < b.Perches.Length; j++) {
                var p = b.Perches[j];
                // Skips perches not meant for birds, narrower than 0.16, or covered.
                if (!p.Birds || p.Width < 0.16f || DecorSpace.Active.Covered(p))
                    continue;
                var post = Point(p.Top);
                // All four perch slots hold the one top point, and the crown sits on that point
                // with spread 0.3.
                var tree = new WildlifeFlight.Tree {
                    perch0 = post, perch1 = post, perch2 = post, perch3 = post,
                    crown = new Vector4(p.Top.x, p.Top.y, p.Top.z, 0.3f)
                };
                // One hash per body and perch index. It and the top position, rounded to
                // centimetres, feed the signature, so moving a top changes it.
                uint hash = hb * 31u + (uint)j;
                Mix(hash);
                Mix((uint)Mathf.RoundToInt(p.Top.x * 100));
                Mix((uint)Mathf.RoundToInt(p.Top.y * 100));
                Mix((uint)Mathf.RoundToInt(p.Top.z * 100));
                pendingPlants.Add(new Wildlife.Plant { hash = hash, tree = tree, birdTree = true, perchOnly = true });
            }
            // The budget is checked once per body, so a body's perches are always added together.
            if (Stopwatch.GetTimestamp() - sliceStart > budget)
                return false;
        }
        decorWalk.Clear();
        return true;
    }
    /// <summary>
    /// Works in two passes: ids missing from the index are listed first, then removed.
    /// </summary>
    void Forget<T>(Dictionary<string, T> byPlant, PlantIndex index) {
        forgotten.Clear();
        foreach (var id in byPlant.Keys) if (!index.ById.ContainsKey(id)) forgotten.Add(id);
        foreach (var id in forgotten) byPlant.Remove(id);
    }
    /// <summary>
    /// Gathers one plant into the build in progress. Every record is offered to the owl tree list
    /// first, whatever its stage. Enhanced records with an id and a cell count toward restoration
    /// from stage 3, and join the habitat from stage 2 while room remains. Values from the last
    /// build are reused while still valid, and each plant's inputs are folded into the pending
    /// signature.
    /// </summary>
    void AddHabitat(PlantIndex.Plant record) {
        ConsiderPueoTree(record);
        if (record.Cell == null || record.Id == null || !record.Enhanced) return;
        int stage = record.Growth;
        // Counted before the room check, so restoration keeps rising after the plant list is full.
        if (stage >= 3) pendingRestored++;
        if (stage < 2 || pendingPlants.Count >= PlantRoom(DecorSpace.Active.Count)) return;
        string id = record.Id;
        var perchState = view.PlantPerchState(id);
        // Fence version times 8, plus one bit each for the rock check, the drawn surface and the
        // drawn walk; fence version 3 with the rock check and surface set gives 24 + 1 + 2 = 27.
        int groundVersion = GroundVersion;
        HabitatEntry entry;
        // Reuse needs the same record in the last cache, the same perch state and ground version,
        // and a feeding walk that decor has not since covered.
        bool cached = habitatCache.TryGetValue(record, out entry) && !FeedingOnDecor(entry.plant.tree)
            && entry.perchState == perchState
            && entry.groundVersion == groundVersion;
        if (!cached) {
            float x = record.WorldX, z = record.WorldZ;
            string species = record.Species;
            float[] heights = view.AuthoredHeights(species);
            // Growth 2 to 6 maps to size 1 to 4 after clamping, and the spread grows in fifths of
            // the mature half-spread. A mature spread of 4 with factor 1 at stage 3 gives size 2
            // and 4 * 0.5 * 3 / 5 = 1.2, with 0.3 as the floor.
            int size = Mathf.Clamp(stage - 1, 0, 4);
            float factor = Factor(record);
            // Height for this growth stage, or 2 m times the factor when the species has no
            // authored heights.
            float height = StageHeight(heights, record, 2f);
            float spread = Mathf.Max(0.3f, view.MatureSpread(species) * 0.5f * factor * (size + 1) / 5f);
            // World cell coordinates have west and south first; SiteFrame owns the final Unity sign.
            float ground = GroundAt(id, x, z);
            // The crown point sits at 70% of the height above the ground under the plant, and the
            // next line puts the spread in w.
            var tree = new WildlifeFlight.Tree { crown = Torlavex.World.SiteFrame.ToUnity(x, ground + height * 0.7f, z) };
            tree.crown.w = spread;
            var (perches, blooms) = view.PlantPerches(id, perchPoints, bloomPoints);
            if (perches > 0) tree.perch0 = Point(perchPoints[0]);
            if (perches > 1) tree.perch1 = Point(perchPoints[1]);
            if (perches > 2) tree.perch2 = Point(perchPoints[2]);
            if (perches > 3) tree.perch3 = Point(perchPoints[3]);
            if (blooms > 0) tree.bloom0 = Point(bloomPoints[0]);
            if (blooms > 1) tree.bloom1 = Point(bloomPoints[1]);
            // A low plant with no authored blooms gets one bloom point at 90% of its height, so it
            // still offers a flower spot.
            if (blooms == 0 && height < 1.2f)
                tree.bloom0 = Point(Torlavex.World.SiteFrame.ToUnity(x, ground + height * 0.9f, z));
            uint hash = GoatLook.Hash(id);
            // The feeding radius uses the full mature half-spread, not the stage-scaled one.
            float feedingRadius = Mathf.Max(0.3f, view.MatureSpread(species) * 0.5f * factor);
            // The stored walk is reused only for the same position and ground version and only
            // while decor has not covered it. Otherwise a new search runs, and its result is
            // stored even when it is empty.
            if (plantFeeding.TryGetValue(id, out var feeding) && feeding.x == x && feeding.z == z
                && feeding.version == groundVersion && !FeedingOnDecor(feeding.walk))
                WildlifeFlight.CopyGround(in feeding.walk, ref tree);
            else {
                FindGround(hash, x, z, feedingRadius, ref tree);
                plantFeeding[id] = (x, z, groundVersion, tree);
            }
            // An owl perch counts only on a plant at least 1.2 m tall whose limb is at least 2 m
            // above the ground; otherwise the value is all zero.
            Vector4 owlPerch = height >= 1.2f && view.TreeOwlPerch(id, out var it) && it.y - ground >= 2f
                ? Point(it) : Vector4.zero;
            entry = new HabitatEntry {
                perchState = perchState,
                height = height,
                perches = perches,
                blooms = blooms,
                groundVersion = groundVersion,
                owlPerch = owlPerch,
                plant = new Wildlife.Plant { hash = hash, tree = tree, birdTree = height >= 1.2f,
                    hosts = Wildlife.HostMask(species), nectar = Wildlife.NectarMask(species) }
            };
        }
        // Stored in the new cache even when reused, so the entry survives into the next build.
        nextHabitatCache[record] = entry;
        pendingPlants.Add(entry.plant);
        if (entry.owlPerch.w > 0) pendingOwlTrees.Add(entry.owlPerch);
        // Every value that shapes the plant for Wildlife goes into the signature, rounded to
        // centimetres (decimetres for the feeding point, 7 when there is none). An unchanged site
        // therefore gives the same signature, and FinishWildlife skips the handover.
        Mix(entry.plant.hash);
        Mix((uint)stage);
        Mix((uint)Mathf.RoundToInt(record.WorldX * 100));
        Mix((uint)Mathf.RoundToInt(record.WorldZ * 100));
        Mix((uint)Mathf.RoundToInt(entry.height * 100));
        Mix((uint)(entry.perches * 8 + entry.blooms));
        var g0 = entry.plant.tree.ground0;
        Mix(g0.w > 0 ? (uint)(Mathf.RoundToInt(g0.x * 10) * 31 + Mathf.RoundToInt(g0.z * 10)) : 7u);
        Mix((uint)WildlifeFlight.WalkPrint(in entry.plant.tree));
    }
    /// <summary>
    /// Rebuilds the owl's perch list from scratch: limbs of the last build's trees, fence post
    /// tops, the first feeding point of about every third habitat plant by hash, and any roof and
    /// rock points. It records the fence version so UpdateWildlife knows when to rebuild again.
    /// </summary>
    void UpdateOwlPerches() {
        if (wildlife == null) return;
        owlPerches.Clear();
        foreach (var tree in owlTrees)
            owlPerches.Add(new OwlFlight.Perch((Vector3)tree, OwlFlight.PerchKind.Tree));
        var fences = view?.Fences;
        owlFenceVersion = fences?.Version ?? 0;
        // A post counts only when its index names a cell; its top is the ground there plus the
        // post's top height.
        if (fences != null)
            foreach (var post in fences.Posts)
                if (site.CellsByIndex.TryGetValue(post, out var cell))
                    owlPerches.Add(new OwlFlight.Perch(Torlavex.World.SiteFrame.ToUnity(cell.x, groundY(cell.x, cell.z) + FenceBuilder.PostTopHeight(post), cell.z), OwlFlight.PerchKind.Post));
        // Only plants whose hash divides by 3 give a ground perch, so the choice stays the same
        // between builds.
        foreach (var plant in habitatPlants)
            if (plant.tree.ground0.w > 0 && plant.hash % 3u == 0u)
                owlPerches.Add(new OwlFlight.Perch((Vector3)plant.tree.ground0, OwlFlight.PerchKind.Ground));
        if (RoofPerches != null)
            foreach (var roof in RoofPerches)
                owlPerches.Add(new OwlFlight.Perch(roof, OwlFlight.PerchKind.Roof));
        if (RockPerches != null)
            foreach (var rock in RockPerches)
                owlPerches.Add(new OwlFlight.Perch(rock, OwlFlight.PerchKind.Rock));
        wildlife.SetOwlPerches(owlPerches);
    }
    /// <summary>
    /// Scale for a plant: ProportionalScale when set, else HeightFactor, else 1.
    /// </summary>
    static float Factor(PlantIndex.Plant record) => record.ProportionalScale ?? record.HeightFactor ?? 1f;
    /// <summary>
    /// Picks the authored height at index growth - 1, clamped to 0..4, so growth 5 and above all
    /// use heights[4]; species without heights use the given fallback. The result is then scaled by
    /// Factor.
    /// </summary>
    static float StageHeight(float[] heights, PlantIndex.Plant record, float unknown)
        => (heights != null ? heights[Mathf.Clamp(record.Growth - 1, 0, 4)] : unknown) * Factor(record);
    /// <summary>
    /// A tree record that is not suppressed and has both a cell and an id.
    /// </summary>
    public static bool PueoCandidate(PlantIndex.Plant record)
        => record.Tree && !record.SuppressedAt.HasValue && record.Cell != null && record.Id != null;
    /// <summary>
    /// Returns the index of the tree nearest (x, z) on the Unity ground plane and strictly within
    /// 'within', or -1. Ties go to the smaller id in ordinal order. The seated check runs only on a
    /// tree that would beat the current best, so most trees skip that call.
    /// </summary>
    public static int NearestPueoTree(IReadOnlyList<(PlantIndex.Plant plant, float height)> trees, float x, float z, float within,
        Func<PlantIndex.Plant, bool> seated = null) {
        float limit = within * within;
        int best = -1;
        float bestDistance = float.PositiveInfinity;
        for (int i = 0; i < trees.Count; i++) {
            var plant = trees[i].plant;
            // Height is ignored; only the ground-plane distance counts, and it is compared
            // squared.
            Vector3 at = Torlavex.World.SiteFrame.ToUnity(plant.WorldX, 0f, plant.WorldZ);
            float dx = at.x - x, dz = at.z - z;
            float d = dx * dx + dz * dz;
            if (d >= limit) continue;
            if (best >= 0 && (d > bestDistance || (d == bestDistance && string.CompareOrdinal(plant.Id, trees[best].plant.Id) > 0))) continue;
            if (seated != null && !seated(plant)) continue;
            best = i;
            bestDistance = d;
        }
        return best;
    }
    public bool PueoSeated(PlantIndex.Plant plant) => view.TreeOwlPerch(plant.Id, out _);
    /// <summary>
    /// Runs the same search over the current tree list, keeping only trees with a limb to sit on.
    /// Returns the pick and its true ground-plane distance, or null.
    /// </summary>
    public ((PlantIndex.Plant plant, float height) tree, float distance)? NearestPueoTree(Vector3 point, float within = float.PositiveInfinity) {
        seatedTree ??= PueoSeated;
        int i = NearestPueoTree(pueoTrees, point.x, point.z, within, seatedTree);
        if (i < 0) return null;
        Vector3 at = Torlavex.World.SiteFrame.ToUnity(pueoTrees[i].plant.WorldX, 0f, pueoTrees[i].plant.WorldZ);
        return (pueoTrees[i], new Vector2(at.x - point.x, at.z - point.z).magnitude);
    }
    /// <summary>
    /// Only trees at least 3 m tall enter the owl list. Map trees use their mapped height, 0 when
    /// unknown; planted trees use the staged height, 0 for species without authored heights, so
    /// unknown trees never qualify.
    /// </summary>
    void ConsiderPueoTree(PlantIndex.Plant record) {
        if (!PueoCandidate(record)) return;
        float height = record.PreExisting
            ? view.MappedHeight(record) ?? 0f
            : StageHeight(view.AuthoredHeights(record.Species), record, 0f);
        if (height < PueoTreeMinHeight) return;
        pendingPueoTrees.Add((record, height));
    }
    /// <summary>
    /// Starts an owl visit to the picked tree and returns whether it began. The owl flies from
    /// where it is or, with no position yet, from 36 m out at an angle fixed by the tree id, 7 m
    /// above the ground there. The visit has no end time of its own; UpdatePueoVisit ends it.
    /// </summary>
    bool StartPueoVisit(Vector3 anchor, (PlantIndex.Plant plant, float height) pick, float distance) {
        if (wildlife == null) return false;
        long started = Stopwatch.GetTimestamp();
        var tree = pick.plant;
        float x = tree.WorldX, z = tree.WorldZ;
        // A map tree uses its drawn foot when one is known, with z negated into the site frame.
        if (tree.PreExisting && view.MapTreeFoot(tree.Id, out var foot)) {
            x = foot.x;
            z = -foot.z;
        }
        // Fails, with a log line, when the tree has no limb as drawn now.
        if (!view.TreeOwlPerch(tree.Id, out var perch)) {
            Debug.Log("Pueo: " + tree.Species + " " + tree.Id + " has no limb to sit on as drawn now, so the owl does not visit it.");
            return false;
        }
        float ground = GroundAt(tree.Id, x, z);
        Vector3 from;
        if (wildlife.OwlPosition is Vector3 owlAt)
            from = owlAt;
        else {
            float angle = WildlifeFlight.Rand(GoatLook.Hash(tree.Id), 611u) * Mathf.PI * 2f;
            float fx = x + Mathf.Cos(angle) * PueoEntryDistance;
            float fz = z + Mathf.Sin(angle) * PueoEntryDistance;
            from = Torlavex.World.SiteFrame.ToUnity(fx, groundY(fx, fz) + PueoEntryHeight, fz);
        }
        wildlife.OwlVisit = new OwlFlight.Visit(from, new OwlFlight.Perch(perch, OwlFlight.PerchKind.Tree), time, anchor, float.PositiveInfinity);
        pueoVisitId = tree.Id;
        // Marks this window as used, so the scan does not start another visit.
        pueoDuskVisited = true;
        Debug.Log($"Pueo: visits {tree.Species} {tree.Id} in {tree.Hex} ({pick.height:0.0} m{(tree.PreExisting ? ", a map tree" : "")}), "
            + $"the nearest with a limb to sit on of {pueoTrees.Count} trees, {distance:0.0} m from the view, on its owl perch {perch.y - ground:0.0} m up{(pueoVisitForced ? " (Dev)" : "")}, "
            + $"{(Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency:0.000} ms.");
        return true;
    }
    /// <summary>
    /// Ends a running visit when its tree has left the last build, when the light falls below 0.15
    /// inside the window, or, for a Dev visit, 30 s after landing. The visit is cleared once
    /// outside the window and past the owl's shown time. Once per window it starts a new visit at
    /// the nearest seated tree within 70 m of the look point. Outside the window all per-window
    /// flags reset.
    /// </summary>
    void UpdatePueoVisit(float light, float dusk, Vector3 anchor, Vector3 look) {
        bool atDusk = dusk > 0.05f;
        if (wildlife.OwlVisit is OwlFlight.Visit visit) {
            if (!visit.Leaving) {
                bool gone = pueoIndex != null && !pueoIndex.ById.ContainsKey(pueoVisitId);
                bool dark = atDusk && light < PueoLeaveDaylight;
                bool done = pueoVisitForced && time >= visit.Landed + PueoDevSit;
                if (gone | dark | done) {
                    // Leaves 0.8 s from now but never sooner than 2.8 s after landing: landed at
                    // 100 and now 101 gives max(101, 102) + 0.8 = 102.8.
                    float left = Mathf.Max(time, visit.Landed + 2f) + 0.8f;
                    wildlife.OwlVisit = visit.Ending(left);
                    if (pueoVisitForced) pueoDevHideFrom = left + PueoDevAfter;
                }
            }
            // A Dev owl is hidden once its hide time has passed and it is out of view, or in any
            // case 30 s after that.
            if (pueoVisitForced && time >= pueoDevHideFrom && wildlife.OwlShownUntil > time
                && (time >= pueoDevHideFrom + PueoDevSit || !InView(wildlife.OwlPosition)))
                wildlife.OwlShownUntil = time;
            // The visit is dropped only outside the window, so an owl that has finished leaving
            // keeps its state until then.
            if (!atDusk && time >= wildlife.OwlShownUntil) {
                wildlife.OwlVisit = null;
                wildlife.OwlShownUntil = float.NegativeInfinity;
                pueoVisitForced = false;
                pueoDevHideFrom = float.PositiveInfinity;
                pueoVisitId = null;
            }
        }
        if (!atDusk) {
            pueoDuskVisited = pueoNoTreeLogged = false;
            pueoScanVersion = -1;
            return;
        }
        // A new visit needs an unused window, no current visit, light of at least 0.15, and an
        // hour of 12 or later.
        if (pueoDuskVisited || wildlife.OwlVisit.HasValue || light < PueoLeaveDaylight || Hour == null || Hour() < 12f) return;
        // Scans again only when the tree list has changed or the look point has moved at least 2 m
        // since the last scan.
        if (pueoScanVersion == pueoTreesVersion && new Vector2(look.x - pueoScanLook.x, look.z - pueoScanLook.z).sqrMagnitude < 4f) return;
        pueoScanVersion = pueoTreesVersion;
        pueoScanLook = look;
        // The scan stamps above are already set, so a failed start waits for a new list or a move
        // before the next try.
        var nearest = NearestPueoTree(look, 70f);
        if (nearest.HasValue) {
            StartPueoVisit(anchor, nearest.Value.tree, nearest.Value.distance);
            return;
        }
        if (!pueoNoTreeLogged) {
            pueoNoTreeLogged = true;
            Debug.Log($"Pueo: no tree {PueoTreeMinHeight:0} m or taller with a limb to sit on within 70 m of the view at dusk ({pueoTrees.Count} trees on the site); it hunts from its usual perches.");
        }
    }
    /// <summary>
    /// True for a point in front of the camera and inside the viewport, with a 5% margin on each
    /// side.
    /// </summary>
    bool InView(Vector3? point) {
        if (!(point is Vector3 at) || viewCamera == null) return false;
        Vector3 v = viewCamera.WorldToViewportPoint(at);
        return v.z > 0f && v.x > -0.05f && v.x < 1.05f && v.y > -0.05f && v.y < 1.05f;
    }
    /// <summary>
    /// Dev command: forces a visit to the seated tree nearest the orbit target at any hour or
    /// light. It drops any current visit, keeps the owl shown until the visit is cleared, and
    /// anchors on the tree's position snapped to 50 m, so 137 m becomes 150 m.
    /// </summary>
    public (PlantIndex.Plant plant, float height)? PueoPerchNow() {
        if (wildlife == null) return null;
        var nearest = NearestPueoTree(orbitTarget());
        if (!nearest.HasValue) {
            Debug.Log($"Pueo perch now: no tree {PueoTreeMinHeight:0} m or taller with a limb to sit on on the site ({WildlifeBuilds} wildlife builds).");
            return null;
        }
        var pick = nearest.Value.tree;
        pueoVisitForced = true;
        pueoDevHideFrom = float.PositiveInfinity;
        wildlife.OwlVisit = null;
        wildlife.OwlShownUntil = float.PositiveInfinity;
        Vector3 at = Torlavex.World.SiteFrame.ToUnity(pick.plant.WorldX, 0f, pick.plant.WorldZ);
        StartPueoVisit(new Vector3(Mathf.Round(at.x / 50f) * 50f, 0f, Mathf.Round(at.z / 50f) * 50f), pick, nearest.Value.distance);
        return pick;
    }
    /// <summary>Changes when the fences, the rock check, or the drawn ground change, so cached feeding ground is found again.</summary>
    int GroundVersion => (view?.Fences?.Version ?? 0) * 8
        + (RockNear != null ? 1 : 0)
        + (DrawnGround.Surface != null ? 2 : 0)
        + (DrawnGround.Walk != null ? 4 : 0);
        /// <summary>
        /// Ground at a site point is open when its cell has no infrastructure, it lies at least 0.6
        /// m from any fence and outside decor, and, when a rock check exists, it is not within 0.4
        /// m of a rock.
        /// </summary>
        bool OpenGround(float px, float pz) {
            var cell = cellLocator.Find(px, pz);
            if (cell?.infrastructure != null && cell.infrastructure.Count > 0) return false;
            var fences = view?.Fences;
            if (fences != null && fences.Distance(px, pz) < 0.6f) return false;
            if (DecorSpace.Active.Inside(new Vector2(px, pz), LivingWorld.PueoLeaveDaylight)) return false;
            return RockNear == null || !RockNear(px, pz, 0.4f);
        }
    /// <summary>
    /// Creates the cell locator and the OpenGround delegate once, on first use.
    /// </summary>
    void FindGround(uint hash, float x, float z, float radius, ref WildlifeFlight.Tree tree) {
        cellLocator ??= CellLocator.For(site);
        openGround ??= OpenGround;
        FindFeeding(hash, x, z, radius, openGround, groundY, ref tree);
    }
    /// <summary>Tries up to ten open points around the plant and walks up to six pairs of them that lie
    /// a fair step apart, keeping the first pair whose walk stays on open ground.</summary>
    public static bool FindFeeding(uint hash, float x, float z, float radius,
        Func<float, float, bool> open, Func<float, float, float> groundY,
        ref WildlifeFlight.Tree tree) {
        // Clears the tree's feeding points, then tries ten points 2.39996 radians apart, starting
        // from an angle fixed by the hash.
        WildlifeFlight.ClearGround(ref tree);
        int seen = 0;
        float a0 = WildlifeFlight.Rand(hash, 501) * Mathf.PI * 2f;
        for (int i = 0; i < feedingTries.Length; i++) {
            float ang = a0 + i * 2.39996f;
            // The distance from the plant is 0.9 times the radius, plus 0.5, plus 1.2 times a hash
            // draw, held to 1..3 m; for a radius of 1.2 it starts at 1.58 m.
            float r = Mathf.Clamp(radius * 0.9f + 0.5f + WildlifeFlight.Rand(hash, (uint)(510 + i)) * 1.2f, 1f, 3f);
            float gx = x + Mathf.Cos(ang) * r, gz = z + Mathf.Sin(ang) * r;
            if (open(gx, gz)) feedingTries[seen++] = new Vector2(gx, gz);
        }
        int walks = 0;
        // Pairs 0.8 to 3.5 m apart are walked in order, and the first whose walk SetWalk accepts
        // on open ground is kept. A seventh qualifying pair ends the search with the ground
        // cleared, and so does running out of pairs.
        for (int a = 0; a < seen; a++)
        for (int b = a + 1; b < seen; b++) {
            var p = feedingTries[a];
            var q = feedingTries[b];
            float separation = Vector2.Distance(p, q);
            if (separation < 0.8f || separation > 3.5f) continue;
            if (++walks > FeedingPairs) { WildlifeFlight.ClearGround(ref tree); return false; }
            tree.ground0 = Point(Torlavex.World.SiteFrame.ToUnity(p.x, groundY(p.x, p.y), p.y));
            tree.ground1 = Point(Torlavex.World.SiteFrame.ToUnity(q.x, groundY(q.x, q.y), q.y));
            if (WildlifeFlight.SetWalk(ref tree, open))
                return true;
        }
        WildlifeFlight.ClearGround(ref tree);
        return false;
    }
    /// <summary>
    /// Folds one value into the pending signature: xor, then multiply by the 64-bit prime.
    /// </summary>
    void Mix(uint value) => pendingSignature = (pendingSignature ^ value) * 1099511628211UL;
    /// <summary>
    /// Closes a build. The restored count goes into the signature last; when the result matches the
    /// last handover, Wildlife keeps its plants and nothing else changes. Otherwise the gathered
    /// plants and owl trees become current, restoration is set, and Wildlife and the owl perches
    /// are updated.
    /// </summary>
    void FinishWildlife() {
        Mix((uint)pendingRestored);
        if (pendingSignature == wildlifeSignature) return;
        wildlifeSignature = pendingSignature;
        habitatPlants.Clear();
        habitatPlants.AddRange(pendingPlants);
        owlTrees.Clear();
        owlTrees.AddRange(pendingOwlTrees);
        // Forty plants at stage 3 or above give full restoration; 10 gives 0.25.
        Restoration = Mathf.Clamp01(pendingRestored / 40f);
        // A -wildlifeStress launch argument followed by a number copies the real plants in 80 m
        // steps over a 9 by 9 grid. Cell 40, the zero offset, is skipped. Copying stops when the
        // count times 3.5 reaches the number, after 80 passes, or when another set would pass
        // 4096. With 100 plants and a target of 1000, two passes give 300 plants.
        int wanted = System.Array.IndexOf(LaunchArguments.All, "-wildlifeStress");
        if (wanted >= 0 && wanted + 1 < LaunchArguments.All.Length
            && int.TryParse(LaunchArguments.All[wanted + 1], out int stress) && habitatPlants.Count > 0) {
            int actual = habitatPlants.Count;
            for (int pass = 0; pass < 80 && habitatPlants.Count * 3.5f < stress && habitatPlants.Count + actual <= 4096; pass++) {
                int cell = pass >= 40 ? pass + 1 : pass;
                var shift = new Vector3((cell % 9 - 4) * 80f, 0f, (cell / 9 - 4) * 80f);
                for (int i = 0; i < actual; i++) {
                    var copy = habitatPlants[i];
                    // Each copy gets a new hash per pass, so it differs from the original.
                    copy.hash = WildlifeFlight.Pcg(copy.hash + (uint)pass);
                    var tree = copy.tree;
                    var (gx, gz) = Torlavex.World.SiteFrame.FromUnity((Vector3)tree.crown + shift);
                    var (sx, sz) = Torlavex.World.SiteFrame.FromUnity((Vector3)tree.crown);
                    // The copy is raised or lowered by the ground difference between its new and
                    // old crown spots.
                    float structure = groundY(gx, gz) - groundY(sx, sz);
                    var offset = new Vector4(shift.x, structure, shift.z, 0f);
                    tree.crown += offset;
                    // Only points with w > 0 move, so unset points stay at zero and still read as
                    // unset.
                    if (tree.perch0.w > 0) tree.perch0 += offset;
                    if (tree.perch1.w > 0) tree.perch1 += offset;
                    if (tree.perch2.w > 0) tree.perch2 += offset;
                    if (tree.perch3.w > 0) tree.perch3 += offset;
                    if (tree.bloom0.w > 0) tree.bloom0 += offset;
                    if (tree.bloom1.w > 0) tree.bloom1 += offset;
                    if (tree.ground0.w > 0) tree.ground0 += offset;
                    if (tree.ground1.w > 0) tree.ground1 += offset;
                    copy.tree = tree;
                    habitatPlants.Add(copy);
                }
            }
        }
        using (PerfMarkers.Load("WildlifeSetPlants").Auto())
            wildlife.SetPlants(habitatPlants, Restoration);
        // Owl perches are rebuilt after the plants change, since the ground perches come from
        // them.
        UpdateOwlPerches();
    }
    public double WildlifeBuildMs { get; private set; }
    public double WildlifeSliceMs { get; private set; }
    public int WildlifeBuilds { get; private set; }
    /// <summary>
    /// Ground height under a plant, sampled again only when the plant's stored position differs.
    /// </summary>
    float GroundAt(string id, float x, float z) {
        if (plantGround.TryGetValue(id, out var g) && g.x == x && g.z == z)
            return g.y;
        float raw = groundY(x, z);
        plantGround[id] = new Vector3(x, raw, z);
        return raw;
    }
    /// <summary>
    /// w = 1 marks a point as set; code here tests w &gt; 0 for presence.
    /// </summary>
    static Vector4 Point(Vector3 p) => new Vector4(p.x, p.y, p.z, 1f);
    /// <summary>How restored the site is, from the count of grown enhanced plants.</summary>
    public float Restoration { get; private set; }
    public Wildlife Creatures => wildlife;
    /// <summary>The layer the wildlife is drawn on.</summary>
    int layer;
    /// <summary>
    /// Stores the layer for a Wildlife made later and applies it now if one already exists.
    /// </summary>
    public void SetLayer(int value) { layer = value; if (wildlife != null) wildlife.Layer = value; }
    /// <summary>Set while <see cref="PrepareWildlife"/> makes the wildlife's meshes across frames.</summary>
    bool preparingWildlife;
    /// <summary>
    /// Coroutine that makes the wildlife meshes two per frame, then the Wildlife from them. The
    /// flag keeps UpdateWildlife from making a mesh-less Wildlife in the meantime, and the finally
    /// block clears it when the work ends or throws.
    /// </summary>
    public IEnumerator PrepareWildlife() {
        // Does nothing once a Wildlife exists; the second null check at the end covers one made
        // while the meshes were being built.
        if (wildlife != null) yield break;
        preparingWildlife = true;
        try {
            var meshes = new Mesh[Wildlife.MeshMakers.Length];
            for (int i = 0; i < meshes.Length; i++) {
                using (PerfMarkers.Load("WildlifeMeshes").Auto())
                    meshes[i] = Wildlife.MeshMakers[i]();
                if (i % 2 == 1) yield return null;
            }
            yield return null;
            using (PerfMarkers.Load("WildlifeMake").Auto())
                if (wildlife == null) wildlife = new Wildlife(meshes) { Layer = layer };
        } finally {
            preparingWildlife = false;
        }
    }
    /// <returns>
    /// The crown of the bird tree nearest the camera, or null.
    /// </returns>
    public Vector3? WildlifeFocus() {
        // Nearest crown to the camera among bird trees, leaving out decor perch plants; compared
        // by squared distance, and null when there are none.
        Vector3? best = null;
        float bestDistance = float.MaxValue;
        Vector3 eye = viewCamera.transform.position;
        foreach (var p in habitatPlants)
            if (p.birdTree && !p.perchOnly) {
                float d = ((Vector3)p.tree.crown - eye).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = (Vector3)p.tree.crown; }
            }
        return best;
    }
        /// <summary>
        /// Per-frame wildlife step. The order matters: the build slice first, then the roof and owl
        /// perch updates, the owl visit, the arrival and event drivers, and the gate birds, with
        /// Wildlife.Update last so it sees everything set this frame.
        /// </summary>
        void UpdateWildlife() {
            if (preparingWildlife) return;
            // Without PrepareWildlife, a default Wildlife is made on the first frame.
            if (wildlife == null) wildlife = new Wildlife { Layer = layer };
            using (PerfMarkers.Load("WildlifeBuild").Auto())
                BuildWildlife();
            float light = daylight();
            // Rises from light 0.02 to 0.2 and falls from 0.55 to 0.85, both along smoothsteps; at
            // light 0.4 it is 1, and at 0.9 it is 0.
            float dawnStrength = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.02f, 0.2f, light))
                * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.85f, light)));
            Vector3 target = orbitTarget();
            // The orbit target snapped to a 50 m grid, so the anchor moves only in whole steps.
            var anchor = new Vector3(Mathf.Round(target.x / 50f) * 50f, 0, Mathf.Round(target.z / 50f) * 50f);
            // Rises from light 0.15 to 0.6, and also sets BirdActivity.
            float dusk = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(PueoLeaveDaylight, 0.6f, light));
            BirdActivity = dusk;
            // A finished roof search replaces the roof perches and forces an owl perch rebuild by
            // resetting the fence version.
            if (roofSearch != null && roofSearch.TryTake(groundY, out var roofs)) {
                roofSearch = null;
                RoofPerches = roofs;
                owlFenceVersion = -1;
            }
            if ((view?.Fences?.Version ?? 0) != owlFenceVersion)
                using (PerfMarkers.Load("WildlifeOwlPerches").Auto())
                    UpdateOwlPerches();
            using (PerfMarkers.Load("WildlifePueo").Auto())
                UpdatePueoVisit(light, dawnStrength, anchor, target);
        using (PerfMarkers.Load("WildlifeArrivals").Auto())
            Arrivals?.Update(time, light, wildlife);
        using (PerfMarkers.Load("WildlifeEvents").Auto())
            Events?.Update(time, light, wildlife);
        if (gateBirds.Count > 0)
            UpdateGateBirds();
        using (PerfMarkers.Load("WildlifeUpdate").Auto())
            wildlife.Update(time, viewCamera, dawnStrength, dusk, anchor, standY ??= DrawnGround.Standing(groundY));
        }
    /// <summary>The seconds after the start by which every gate bird has landed.</summary>
    public static float GateBirdsLandBy => GateBirdSpecs.Max(s => s.delay + s.flight);
    /// <summary>Brings up to three birds in to the given perches, each arriving from beside the
    /// wall and turned to face the eye, and holds them there for the given seconds.</summary>
    /// <returns>The number brought in.</returns>
    public int StartGateBirds(IReadOnlyList<Vector3> perches, Vector3 eye, float holdSeconds) {
        // Ends any current run at once, then plans one bird per perch, up to the three specs.
        StopGateBirds(true);
        if (perches == null || perches.Count == 0)
            return 0;
        // The wall centre is the mean of the perches; look is the level direction from it to the
        // eye, or -z when the eye is straight above.
        var wallCenter = Vector3.zero;
        foreach (var p in perches)
            wallCenter += p;
        wallCenter /= perches.Count;
        var look = eye - wallCenter;
        look.y = 0f;
        look = look.sqrMagnitude > 1e-6f ? look.normalized : Vector3.back;
        // side is look turned 90 degrees in the ground plane, and yaw faces the eye.
        var side = new Vector3(look.z, 0f, -look.x);
        float yaw = Mathf.Atan2(look.x, look.z);
        for (int i = 0; i < perches.Count && i < GateBirdSpecs.Length; i++) {
            var spec = GateBirdSpecs[i];
            var p = perches[i];
            // Each bird comes from the far side of the wall, 8 m out and angled toward its own
            // side at its spec height above the perch, and leaves 20 m out, 1.5 m higher.
            float p1side = Vector3.Dot(p - wallCenter, side) >= 0f ? 1f : -1f;
            var away = p + (-look + side * p1side * 0.45f).normalized * 8f + Vector3.up * spec.height;
            var onward = p + (-look + side * p1side * 0.30f).normalized * 20f + Vector3.up * (spec.height + 1.5f);
            // Linger fills the hold after the flight: a 5 s hold for the second bird gives 5 - 0.2
            // - 1.2 = 3.6 s, never under 0.5 s. The seed steps by 97 per bird.
            gateBirds.Add(new GateBird {
                Delay = spec.delay,
                Plan = new WildlifeFlight.ArrivalPlan {
                    species = spec.hash,
                    seed = (uint)(7401 + i * 97),
                    from = away,
                    perch = p,
                    away = onward,
                    crownRadius = 0.8f,
                    flightIn = spec.flight,
                    linger = Mathf.Max(0.5f, holdSeconds - spec.delay - spec.flight),
                    flightOut = 2.4f,
                    yaw = yaw + spec.turn
                }
            });
            }
            Debug.Log("Gate birds land on the wall " + string.Join(", ", perches.Take(gateBirds.Count).Select(p => $"{Vector3.Distance(p, eye):0.0}")) + " m from the eye.");
        // Timed on the unscaled clock.
        gateBirdsStart = Time.unscaledTime;
        GateBirdsLanded = 0;
        gateDipPlayed = false;
        return gateBirds.Count;
    }
    /// <summary>How many of the gate birds have landed.</summary>
    public int GateBirdsLanded { get; private set; }
    /// <summary>
    /// With immediate set, the run ends now, and event creatures are cleared unless a scripted run
    /// owns them. Otherwise birds that have not set off are emptied, and the rest are shortened to
    /// leave 1.2 s after landing or after now, whichever is later.
    /// </summary>
    public void StopGateBirds(bool immediate) {
        if (immediate) {
            if (gateBirds.Count > 0 && !(Events != null && Events.RunInProgress)) wildlife?.ClearEventCreatures();
            gateBirds.Clear();
            gateNow.Clear(); gateBefore.Clear();
            gateBirdsStart = -1f;
            return;
        }
        if (gateBirds.Count == 0) return;
        float elapsed = Time.unscaledTime - gateBirdsStart;
        foreach (var b in gateBirds) {
            float runElapsed = elapsed - b.Delay;
            // Not yet down: it never shows.
            if (runElapsed < 0f)
            {
                b.Plan.flightIn = 0f;
                b.Plan.linger = 0f;
                b.Plan.flightOut = 0f;
                continue;
            }
            // Down already, or mid-flight: it leaves a little after it is there.
            float landsAt = Mathf.Max(runElapsed, b.Plan.flightIn) + 1.2f;
            // Example: flightIn 1.2, 3 s in, linger 3.6 gives landsAt 4.2, so linger becomes 3.0
            // and flight plus linger end 1.2 s from now. At 0.5 s in, linger becomes 1.2. Min
            // never lengthens a stay.
            b.Plan.linger = Mathf.Min(b.Plan.linger, Mathf.Max(0.2f, landsAt - b.Plan.flightIn));
        }
    }
    /// <summary>
    /// Runs each frame while a run exists: posts the gate birds' current and previous poses as
    /// event creatures, counts landings, and clears the run once every bird has finished.
    /// </summary>
    void UpdateGateBirds() {
        if (wildlife == null) return;
        float elapsed = Time.unscaledTime - gateBirdsStart;
        // A scripted run owns the wildlife's event creatures while it runs.
        if (Events != null && Events.RunInProgress) {
            // Only finished birds are dropped, so the run still ends.
            gateBirds.RemoveAll(b => elapsed - b.Delay >= b.Plan.Length);
            return;
        }
        gateNow.Clear(); gateBefore.Clear();
        bool anyLive = false;
        // Frame time for the near-creature conversion is at least 1/60 s.
        float frame = Mathf.Max(Time.deltaTime, 1f / 60f);
        foreach (var b in gateBirds) {
            float runElapsed = elapsed - b.Delay;
            if (runElapsed < 0f) {
                anyLive = true;
                continue;
            }
            if (runElapsed >= b.Plan.Length) continue;
            anyLive = true;
            var pose = WildlifeFlight.Arrival(b.Plan, runElapsed);
            // On a bird's first posed frame LastPose is still zero, so the current pose stands in
            // for the previous one.
            var before = b.LastPose.position != Vector3.zero ? b.LastPose : pose;
            b.LastPose = pose;
            gateNow.Add(Wildlife.ToNear(pose, b.Plan.species, frame));
            gateBefore.Add(Wildlife.ToNear(before, b.Plan.species, frame));
            // The landing counts at the flight's end.
            if (!b.Landed && runElapsed >= b.Plan.flightIn) {
                b.Landed = true;
                GateBirdsLanded++;
                    // Each landing plays the species' call 8 cm above the perch; only the first
                    // landing dips the ambience.
                    Ambience.Current?.CallFrom(b.Plan.species, b.Plan.perch + Vector3.up * 0.08f);
                    if (!gateDipPlayed) {
                        gateDipPlayed = true;
                        Ambience.Current?.Dip(0.55f, 2.5f);
                    }
                }
            }
        // Birds still waiting count as live, so the run is kept until the last one has flown out.
        if (!anyLive) {
            gateBirds.Clear();
            wildlife.ClearEventCreatures();
            return;
        }
        if (gateNow.Count > 0)
            wildlife.SetEventCreatures(gateNow, gateBefore);
    }
    /// <summary>
    /// Clears the notice, removes the snapshot step, disposes the Wildlife, disposes any roof
    /// search through the RoofSearch setter, and destroys the canopy colour mesh and material and
    /// the clouds' materials it made.
    /// </summary>
    void OnDestroy() {
        if (criteriaMissing) FailureNotice.Clear("wildlife-criteria");
        if (signalStep != null) SnapshotPreparation.Remove(signalStep);
        wildlife?.Dispose();
        RoofSearch = null;
        if (signalMesh != null) Destroy(signalMesh);
        if (signalMaterial != null) Destroy(signalMaterial);
        foreach (var cloud in clouds) if (cloud.m != null) Destroy(cloud.m);
        }
    /// <summary>Flower and fruit colour over grown canopies, drawn as one world-space quad per part.</summary>
    (long log, long shape) signalStamp = WorldStamp.None;
    /// <summary>
    /// Linear-space colour per species and part (0 flower, 1 fruit) from the traits file; written
    /// before the snapshot step is registered and only read after that.
    /// </summary>
    Dictionary<(string species, int part), Color> signalColors;
    /// <summary>
    /// Built signals per index. The weak table ties each result to its index, so a repeat call for
    /// the same index returns at once without taking the lock.
    /// </summary>
    readonly ConditionalWeakTable<PlantIndex, Signals> preparedSignals = new ConditionalWeakTable<PlantIndex, Signals>();
    /// <summary>
    /// Per-plant quads from the last build, kept so an unchanged plant is not remade.
    /// </summary>
    Dictionary<PlantIndex.Plant, PlantSignals> signalCache = new Dictionary<PlantIndex.Plant,PlantSignals>();
    /// <summary>
    /// Guards signalCache, signalIndex and lastSignals, since SignalsFor runs both from Update and
    /// from the snapshot step.
    /// </summary>
    readonly object signalGate = new object();
    /// <summary>
    /// Makes the single canopy mesh and its renderer on the first Update; 32-bit indices allow more
    /// than 65535 vertices.
    /// </summary>
    void BuildSignals() {
        var spin = new GameObject("Canopy color");
        spin.transform.SetParent(transform, false);
        signalMesh = new Mesh { name = "Canopy color", indexFormat = IndexFormat.UInt32 };
        spin.AddComponent<MeshFilter>().sharedMesh = signalMesh;
        signalRenderer = spin.AddComponent<MeshRenderer>();
        signalMaterial = new Material(Shader.Find("Torlavex/CanopySignal")) { name = "Canopy color" };
        signalRenderer.sharedMaterial = signalMaterial;
        signalRenderer.shadowCastingMode = ShadowCastingMode.Off;
    }
    Mesh signalMesh;
    Material signalMaterial;
    MeshRenderer signalRenderer;
    ulong? signalSignature;
    float nextSignalBuild;
    Action<JObject> signalStep;
    /// <summary>
    /// Loads the flower and fruit colours from the traits file, or none when the file is missing,
    /// and registers a snapshot step that builds a world's canopy signals with mainThread false.
    /// </summary>
    void PrepareSignals() {
        string traits = System.IO.Path.Combine(StreamingFiles.Root, "Torlavex", "Generated", "globe", "presentation-traits.json");
        var document = System.IO.File.Exists(traits) ? JObject.Parse(System.IO.File.ReadAllText(traits)) : new JObject();
        var colors = new Dictionary<(string, int), Color>();
        foreach (var (species, entry) in document["species"] as JObject ?? new JObject())
            for (int part = 0; part < 2; part++) {
                string key = part == 0 ? "flower" : "fruit";
                // Keeps only parts marked for display that have a parseable colour, converted to
                // linear and made opaque.
                if ((bool?)entry?[key]?["display"] == true && ColorUtility.TryParseHtmlString((string)entry[key]["color"], out var color))
                    colors[(species, part)] = new Color(color.linear.r, color.linear.g, color.linear.b, 1f);
            }
        signalColors = colors;
        signalStep = world => {
            if (WorldCells.Of(world) is { } cells) SignalsFor(cells, mainThread: false);
        };
        SnapshotPreparation.Add("canopy signals", signalStep);
    }
    Signals lastSignals;
    PlantIndex signalIndex;
    /// <summary>Builds the canopy quads for a world, reusing the last build when only a few plants changed.
    /// Off the main thread it returns null while a species' heights are not yet known.</summary>
    Signals SignalsFor(WorldCells.View cells, bool mainThread) {
        // Finds the index for these cells; a result already made for that exact index is returned
        // before the lock is taken.
        var index = ecology.Index(cells);
        if (preparedSignals.TryGetValue(index, out var prepared)) return prepared;
        lock (signalGate) {
            bool same = true;
            // The incremental path applies when the new index is built on the last one: only Added
            // and Removed plants are visited. The result stays 'same' only when every added plant
            // replaces a removed one with equal quads and nothing else was removed.
            if (signalIndex != null && index.Base == signalIndex && lastSignals != null) {
                var added = new List<(PlantIndex.Plant plant, PlantSignals signals)>();
                foreach (var plant in index.Added) if (HasSignals(plant)) {
                    var signals = MakeSignals(plant, mainThread);
                    // Off the main thread, a plant with unknown heights ends the call with null.
                    if (signals == null) return null;
                    added.Add((plant, signals));
                }
                var removed = new Dictionary<string, PlantSignals>();
                foreach (var plant in index.Removed) if (signalCache.Remove(plant, out var old)) removed[plant.Id] = old;
                foreach (var (plant, signals) in added) {
                    signalCache[plant] = signals;
                    if (!removed.Remove(plant.Id, out var old) || !SameQuads(old, signals)) same = false;
                }
                if (removed.Count > 0) same = false;
            } else {
                var next = new Dictionary<PlantIndex.Plant, PlantSignals>(signalCache.Count);
                foreach (var plant in index.Plants) if (HasSignals(plant)) {
                    if (!signalCache.TryGetValue(plant, out var signals)) {
                        signals = MakeSignals(plant, mainThread);
                        if (signals == null) return null;
                    }
                    next[plant] = signals;
                }
                signalCache = next;
                // A full gather always rebuilds the arrays.
                same = false;
            }
            signalIndex = index;
            int total = 0;
            // When nothing changed, the count and the arrays are skipped and lastSignals is
            // returned as it is.
            if (!same) foreach (var s in signalCache.Values) total += s.Quads.Length;
            var overlays = signalCache;
            if (!same) {
                var signals = new Signals {
                    Vertices = new Vector3[total * 4], Uvs = new Vector2[total * 4], Data = new Vector3[total * 4],
                    Colors = new Color[total * 4], Triangles = new int[total * 6]
                };
                ulong hash = 14695981039346656037UL;
                void Mix(long value) => hash = (hash ^ unchecked((ulong)value)) * 1099511628211UL;
                int at = 0;
                // Quads follow index.Plants order, so the same plants give the same arrays and
                // hash. Each quad is four vertices at its centre, told apart by their UV corners,
                // and carries radius, part and phase in the second UV set.
                foreach (var plant in index.Plants) if (overlays.TryGetValue(plant, out var s))
                    foreach (var (center, radius, part, phase, color) in s.Quads) {
                        for (int c = 0; c < 4; c++) {
                            signals.Vertices[at * 4 + c] = center;
                            signals.Uvs[at * 4 + c] = Corners[c];
                            signals.Data[at * 4 + c] = new Vector3(radius, part, phase);
                            signals.Colors[at * 4 + c] = color;
                        }
                        int vertex = at * 4;
                        signals.Triangles[at * 6] = vertex;
                        signals.Triangles[at * 6 + 1] = vertex + 1;
                        signals.Triangles[at * 6 + 2] = vertex + 2;
                        signals.Triangles[at * 6 + 3] = vertex;
                        signals.Triangles[at * 6 + 4] = vertex + 2;
                        signals.Triangles[at * 6 + 5] = vertex + 3;
                        // The hash folds the rounded centre, radius, part and phase, and
                        // UpdateSignals uploads only when it changes.
                        Mix(Mathf.RoundToInt(center.x * 100));
                        Mix(Mathf.RoundToInt(center.y * 100));
                        Mix(Mathf.RoundToInt(center.z * 100));
                        Mix(Mathf.RoundToInt(radius * 1000));
                        Mix(part);
                        Mix(Mathf.RoundToInt(phase * 1000000));
                        at++;
                    }
                signals.Hash = hash;
                lastSignals = signals;
            }
            var result = lastSignals;
            // Stores the result for this index, or returns one that another caller stored first.
            return preparedSignals.GetValue(index, _ => result);
        }
    }
    /// <summary>Grown, enhanced, planted records whose species shows a flower or fruit colour.</summary>
    bool HasSignals(PlantIndex.Plant plant)
        => plant.Cell != null && plant.Id != null && plant.Enhanced && !plant.PreExisting && plant.Growth >= 5 && plant.Species != null
            && (signalColors.ContainsKey((plant.Species, 0)) || signalColors.ContainsKey((plant.Species, 1)));
    /// <summary>
    /// Off the main thread it needs known heights and returns null without them; on the main thread
    /// it falls back to authored heights. Height is the mature one (2 m when there is none), scaled
    /// like the plant. Spread is half the mature spread, at least 0.15, times ProportionalScale
    /// only: a mature spread of 3 at scale 1.2 gives 1.5 * 1.2 = 1.8.
    /// </summary>
    PlantSignals MakeSignals(PlantIndex.Plant plant, bool mainThread) {
        if (!view.TryKnownHeights(plant.Species, out var heights)) {
            if (!mainThread) return null;
            heights = view.AuthoredHeights(plant.Species);
        }
        float x = plant.WorldX, z = plant.WorldZ;
        float factor = plant.ProportionalScale ?? 1f;
        float ground = groundY(x, z);
        // The mature height, scaled like the plant.
        float height = (heights?[4] ?? 2f) * (plant.ProportionalScale ?? plant.HeightFactor ?? 1f);
        float spread = Mathf.Max(0.15f, view.MatureSpread(plant.Species) * 0.5f) * factor;
        // The crown's centre below its top, so the band of leaves carries the colour.
        var center = Torlavex.World.SiteFrame.ToUnity(x, ground + height * 0.8f, z);
        var phase = Phase(plant.Id);
        var layers = new List<(Vector3, float, int, float, Color)>(2);
        for (int part = 0; part < 2; part++)
            if (signalColors.TryGetValue((plant.Species, part), out var color))
                layers.Add((center, spread, part, phase, color));
        return layers.Count > 0 ? new PlantSignals { Quads = layers.ToArray() } : NoSignals;
    }
    /// <summary>
    /// Equal when the lengths match and each quad tuple is equal field by field.
    /// </summary>
    static bool SameQuads(PlantSignals a, PlantSignals b) {
        if (a.Quads.Length != b.Quads.Length) return false;
        for (int i = 0; i < a.Quads.Length; i++)
            if (!a.Quads[i].Equals(b.Quads[i])) return false;
        return true;
    }
    /// <summary>
    /// Pushes daylight every frame. A rebuild runs only when the world stamp has changed, at most
    /// once a second, and the mesh is rewritten only when the quad hash differs from the last
    /// upload.
    /// </summary>
    void UpdateSignals() {
        Shader.SetGlobalFloat(DaylightId, daylight());
        var stamp = WorldStamp.Of(view.World);
        if (stamp == signalStamp || time < nextSignalBuild) return;
        var cells = WorldCells.Of(view.World);
        if (cells == null) return;
        signalStamp = stamp;
        nextSignalBuild = time + 1f;
        var signals = SignalsFor(cells, true);
        if (signals.Hash == signalSignature) return;
        signalSignature = signals.Hash;
        signalMesh.Clear();
        signalMesh.SetVertices(signals.Vertices);
        signalMesh.SetUVs(0, signals.Uvs);
        signalMesh.SetUVs(1, signals.Data);
        signalMesh.SetColors(signals.Colors);
        signalMesh.SetTriangles(signals.Triangles, 0);
        // Fixed, very large bounds so the mesh is never culled wherever the quads spread.
        signalMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 20000f);
    }
    sealed class Signals {
        public Vector3[] Vertices;
        public Vector2[] Uvs;
        public Vector3[] Data;
        public Color[] Colors;
        public int[] Triangles;
        public ulong Hash;
    }
    sealed class PlantSignals {
        public (Vector3 center, float radius, int part, float phase, Color color)[] Quads;
    }
    /// <summary>A stable phase in [0, 1] from the plant's id.</summary>
    static float Phase(string id) {
        // Folds each character with xor then multiply over 32 bits, then divides by 2^32, giving a
        // value in [0, 1) that is always the same for the same id.
        const uint PrimeHashOffBasis = 2166136261;
        uint hash = PrimeHashOffBasis;
        foreach (char ch in id) {
            hash ^= ch;
            hash *= 16777619;
        }
        return hash / 4294967296f;
    }
    /// <summary>
    /// Each frame, unless paused or without a view: advances the component's own clock by the
    /// clamped delta, then runs clouds, wildlife and canopy colour in that order, making the canopy
    /// mesh here on first use.
    /// </summary>
    void Update() {
        using (PerfMarkers.LivingWorld.Auto()) {
            if (view == null || Paused) return;
            float delta = FrameDelta;
            time += delta;
            using (PerfMarkers.LivingClouds.Auto())
            UpdateClouds(delta);
            using (PerfMarkers.LivingWildlife.Auto())
            UpdateWildlife();
                if (signalMesh == null) BuildSignals();
                using (PerfMarkers.LivingSignals.Auto())
                    UpdateSignals();
            }
        }
}
}
