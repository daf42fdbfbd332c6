/*
 * Sets up a site: it binds the controller to the session, shows worlds from the authority and
 * wires the wildlife to rocks, roofs, hour, clock, goats and dogs. It also handles server
 * switching and builds the walls the camera eye must avoid. The site's first world goes a
 * different way from later ones. ShowAuthorityWorld starts an off-thread preparation and keeps it
 * in the preparing tuple. Update waits for that task and for plant species, then calls
 * ShowAuthorityWorld again with preparedFirst set so the world is shown at once. Held, prepared
 * and newer worlds live in shared fields, and each slot holds at most one world.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.Ground;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.World;
using Torlavex.Grass;
using Torlavex.UI;

namespace Torlavex {

public sealed partial class SiteBootstrap : MonoBehaviour, ISiteHost, ICharacterCreator, ICharacterLab, IDogLab, IFieldOpening, IGraphicsMap {
    /// <summary>
    /// Binds the controller to the session only when this controller instance has not been bound
    /// yet, so a rebuild with the same controller does not bind twice.
    /// </summary>
    void FinishBuilding() {
        Building = false;
        // boundController remembers the last bound instance, and a new Controller object gets
        // bound again.
        if (Session != null && Controller != null && boundController != Controller) {
            Controller.Bind(Session);
            boundController = Controller;
        }
        // A world the session already holds and the view has not shown waits here.
        if (heldWorld == null)
            heldWorld = Session?.World == null || View?.World != null ? null : Session.World;
    }

    /// <summary>
    /// heldWorld is cleared before anything else, so a held world gets one try. If the site is
    /// still building, the world is dropped here rather than shown.
    /// </summary>
    void ApplyHeldWorld() {
        JObject world = heldWorld;
        heldWorld = null;
        if (world == null || Building) return;
        ShowAuthorityWorld(world, true);
    }

    /// <summary>
    /// Two paths. The first world of a site can go to background preparation and return early. Any
    /// other world, or a prepared first world coming back from Update, is shown at once. held means
    /// the world was waiting, so the controller must catch up on it first.
    /// </summary>
    void ShowAuthorityWorld(JObject world, bool held) {
        // first is true only while the view exists and has never shown a world. With no View,
        // every world counts as a later one.
        bool first = View != null && View.World == null;
        // The site's first world is prepared off the main thread behind the loading
        // screen and shown from Update once ready; only the newest waiting world is kept.
        if (first && WorldView.ShowBudgetMs > 0f && world != preparedFirst) {
            if (LoadingStatus.Step != null) LoadingStatus.Set(ShowingWorld);
            // A different world is already being prepared. If its task is still running, the new
            // world waits in newerThanPreparing (replacing any older waiting one). If the task has
            // finished, the old world is unpinned and its preparation is dropped.
            if (preparing.Item1 != null && preparing.Item1 != world) {
                Task work = preparing.Item3;
                if (work != null && !work.IsCompleted) {
                    newerThanPreparing = world;
                    return;
                }
                preparing.Item4?.Invoke();
            }
            // The world is pinned in the sync store while it is prepared. The tuple's fourth item
            // carries the matching unpin, and it is called once the world is shown or dropped.
            WorldSyncStore sync = Session?.Client?.Sync;
            sync?.Pin(world);
            // preparing holds the world, the held flag, the preparation task and the unpin action,
            // in that order. Update and PreparingWorld read the same slots.
            preparing = (world, held, SnapshotPreparation.PrepareAsync(world, "the site's first world"),
                sync == null ? null : new Action(() => sync.Unpin(world)));
            return;
        }
        // A first world shown directly, for example when ShowBudgetMs is zero, releases any other
        // world still being prepared.
        if (first && preparing.Item1 != null && preparing.Item1 != world) {
            preparing.Item4?.Invoke();
            preparing = default;
        }
        if (first && LoadingStatus.Step != null) LoadingStatus.Set(ShowingWorld);
        // If timing is not already on, the first world turns it on and ends a frame, so the report
        // covers only the show. Afterwards the earlier setting is restored. If timing was already
        // on, the running tally is read instead.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        bool timing = PerfMarker.Timing;
        if (first && !timing) {
            PerfMarker.Timing = true;
            PerfMarker.EndFrame();
        }
        if (first && CommandLine("-testSlowWorldSite") == siteId) System.Threading.Thread.Sleep(25000);
        // A held world is handed to CatchUp before ShowConfirmed. Without the controller, the
        // snapshot goes straight to the view.
        if (held) Controller?.CatchUp(world);
        if (Controller != null) Controller.ShowConfirmed(world);
        else View?.ApplySnapshot(world);
        string slowest = "";
        if (first && timing) slowest = PerfMarker.SlowestSoFar(12, 20d);
        else if (first) {
            PerfMarker.EndFrame();
            PerfMarker.Timing = timing;
            slowest = PerfMarker.Slowest(12, 20d);
        }
        // Later worlds are logged only when they took more than 250 ms. The first world is always
        // logged, with its hex and plant counts.
        if (first || clock.ElapsedMilliseconds > 250)
            Debug.Log($"World shown: {siteId}, {WorldCells.Count(world)} hexes, {View?.PlantCount ?? 0} plants drawn, "
                + $"{(first ? "the first world of the site" : "a later world")}, in {clock.ElapsedMilliseconds} ms"
                + $"{(slowest.Length > 0 ? " (" + slowest + "; parts nest)" : "")}.");
        // Warns when the plant cap left plants undrawn. For example, 8000 drawn with 500 left out
        // reports 8000 of 8500.
        if (first && View != null && View.PlantsLeftOut > 0)
            Debug.LogWarning($"Plant cap: {View.PlantCount} of {View.PlantCount + View.PlantsLeftOut} plants drawn (the cap is "
                + $"{WorldView.PlantCap.Limit} on {SystemInfo.graphicsDeviceName}: {WorldView.PlantCap.Why}): {View.PlantsLeftOut} plants are not drawn.");
        StartupTimeline.FirstWorld();
        FollowFieldState(world);
    }

    public Task<Vector4[]> WildCover { get; private set; }

    public Task<GrassSiteMaps> GrassMaps { get; private set; }

    public bool PreparingWorld => preparing.Item1 != null;

    /// <summary>Whether the startup wait still holds for the first world: one being
    /// prepared, held or redrawn, one still being shown, or none yet within the wait.</summary>
    bool StartupWorldPending(float waitFrom) {
        // With no view, no session, or a connection error, the wait never holds, so startup does
        // not hang on a world that cannot come.
        if (View == null || Session == null || ConnectionError != null) return false;
        // A prepared, held or redrawing world keeps the wait going whatever the elapsed time.
        if (PreparingWorld || heldWorld != null || FieldRedrawing) return true;
        if (View.World != null && (View.ShowingWorld || View.DecorAsleep)) return true;
        // With no world at all, the wait holds only until StartWorldWaitSeconds have passed since
        // waitFrom.
        return View.World == null && Time.realtimeSinceStartup - waitFrom < StartWorldWaitSeconds;
    }

    /// <summary>
    /// WaitForEndOfFrame makes the mark land after the frame has been rendered, not when it starts.
    /// </summary>
    static System.Collections.IEnumerator FirstFrame() {
        yield return new WaitForEndOfFrame();
        StartupTimeline.Mark("first frame drawn");
    }

    public Globe.GameDirector Director { get; private set; }

    public LivingWorld Living => living;

    public Live.SiteAnimals Animals { get; private set; }

    public Live.Footsteps Footsteps { get; private set; }

    public Live.PlantGlint Glint { get; private set; }

    public World.SunMotes Motes { get; private set; }

    /// <summary>The wild animals are handed the rock locations: the chickens may perch,
    /// the owls may take cover.</summary>
    void GiveRocksToAnimals(bool chickens) {
        // Rocks go to the animals only when chickens is set. The owl data below is set either way.
        if (chickens && Animals != null) {
            RockLayout rocks = null;
            // If the layout throws, rocks stays null and is still passed to SetRocks. The error is
            // logged and reported to the controller.
            try { rocks = RockRenderer.LayoutFor(this); }
            catch (Exception e) {
                Debug.LogError("Ambient animals: the rock layout failed, so the chickens have no rocks: " + e);
                Controller?.ReportProblem("The chickens have no rocks to perch on: " + e.Message);
            }
            // Animals get both the layout and the active rock field.
            using (Torlavex.PerfMarkers.Load("AnimalRocks").Auto()) Animals.SetRocks(rocks, RockField.Active);
        }
        // The living world gets the rocks for the cover the owls take.
        if (living != null) {
            var field = RockField.Active;
            if (field != null) {
                living.RockNear = field.Near;
                using (Torlavex.PerfMarkers.Load("RockPerches").Auto()) living.RockPerches = field.PerchTops();
            }
        }
        // The owls also take cover under the buildings' roofs.
        using (Torlavex.PerfMarkers.Load("OwlPerches").Auto())
            if (living != null) living.RoofSearch = Live.OwlPerches.StartRoofCorners(Infrastructure, Site);
    }

    /// <summary>
    /// Needs living to be non-null, since it reads living.Arrivals directly. Every hook is a lambda
    /// that reads Session, Controller, Lighting and View at call time, so the hooks follow a
    /// reconnect or a rebuilt view without being wired again.
    /// </summary>
    void WireWildlife() {
        if (living.Arrivals != null) {
            // Arrivals key on the world and read the local hour.
            living.Arrivals.WorldKey = () => {
                // Offline, the key is just the site id. With a client, it combines the server key,
                // the world namespace and the site.
                AuthorityClient c = Session?.Client;
                return (c == null ? siteId :
                    Torlavex.Net.ClientStreamIds.KeyFor(c.ServerKey, c.WorldNamespace, siteId));
            };
            // Without a Lighting object, the hour reads as 12.
            living.Arrivals.Hour = () => (Lighting != null ? Lighting.hour : 12f);
        }
        if (living.Events != null) {
            living.Events.WorldKey = () => {
                AuthorityClient c = Session?.Client;
                return (c == null ? siteId :
                    Torlavex.Net.ClientStreamIds.KeyFor(c.ServerKey, c.WorldNamespace, siteId));
            };
            living.Events.Hour = () => (Lighting != null ? Lighting.hour : 12f);
            // Distance is measured on the ground plane only (x and z), compared as squared
            // lengths. For example, at (0,0,0) with 3 m, a goat at (2,5,2) gives 8 < 9 and counts,
            // whatever its height.
            living.Events.GoatWithin = (Vector3 at, float meters) => {
                if (View == null) return false;
                foreach (var goat in View.GoatsDrawn())
                    if (goat.root != null
                        && new Vector2(goat.root.transform.position.x - at.x, goat.root.transform.position.z - at.z)
                            .sqrMagnitude < meters * meters) return true;
                return false;
            };
            // The site's own dog is checked first, then each adopted dog. Inactive or missing
            // roots never count as near.
            living.Events.DogWithin = (Vector3 at, float meters) => {
                bool Near(GameObject root) {
                    if (root == null || !root.activeInHierarchy) return false;
                    var p = root.transform.position;
                    return new Vector2(p.x - at.x, p.z - at.z).sqrMagnitude < meters * meters;
                }
                if (Near(Live.SiteAnimals.Active?.Dog?.Root)) return true;
                var adopted = View == null || View.AdoptedDogs == null ? null : View.AdoptedDogs.Dogs;
                if (adopted != null) foreach (var dog in adopted)
                    if (dog.Item2 != null && dog.Item2.activeInHierarchy && Near(dog.Item2)) return true;
                return false;
            };
            // Uses the server clock when a controller exists, otherwise local UTC milliseconds.
            living.Events.NowMs = () =>
                (Controller != null ? Controller.ServerNowMs
                                   : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
    }

    /// <summary>
    /// Runs every switch step to the end on this call. Each yielded value goes through RunNested
    /// with one shared stopwatch for the total.
    /// </summary>
    public void SwitchSite(string id) {
        System.Collections.IEnumerator steps = SwitchSiteSteps(id);
        var total = System.Diagnostics.Stopwatch.StartNew();
        while (steps.MoveNext()) RunNested(steps.Current, total);
    }

    // ---------------- ISiteHost ----------------

    public Torlavex.CameraControl.SiteCameraFraming.Framing Framing {
        get {
            Camera cam = CameraController.GetComponent<Camera>();
            // If the camera reports no positive aspect, framing falls back to a 16:9 ratio.
            float aspect = cam.aspect > 0f ? cam.aspect : 1.7777778f;
            return Torlavex.CameraControl.SiteCameraFraming.Compute(
                Site, GroundY, aspect, CameraController.RestFieldOfView);
        }
    }
    public CameraView ArrivalView {
        get {
            var f = Framing;
            return new CameraView(f.Target, f.Distance, f.Pitch, f.Yaw);
        }
    }
    /// <summary>
    /// Retires the session when the component is destroyed. The arguments are null and true.
    /// </summary>
    void OnDestroy() {
        RetireSession(null, true);
    }

    // ---------------- Per-frame ----------------

    void Update() {
        // Order matters here. PlantSpeciesDemand.Take runs before the Ready check below, so
        // species requested this frame are counted.
        AutomationSiteCheck.Poll(this);
        TickLoadMarker();
        TendGraphicsAnimals();
        Session?.AdvanceOfflineClock(Time.unscaledDeltaTime);
        SaveWorldCacheNowAndThen();
        PlantSpeciesDemand.Take();
        StandIns.Tick();
        // A prepared first world is shown once its species are ready; a newer world
        // that arrived meanwhile follows it.
        Task work = preparing.Item3;
        // Both the preparation task and the plant species must be ready. Otherwise the prepared
        // world keeps waiting, frame after frame.
        if (work != null && work.IsCompleted && PlantSpeciesDemand.Ready) {
            var (world, held, _, unpin) = preparing;
            preparing = default;
            // preparedFirst is set before ShowAuthorityWorld, so that call takes the immediate
            // path instead of preparing the same world again.
            preparedFirst = world;
            JObject newer = newerThanPreparing;
            newerThanPreparing = null;
            if (View != null && View.World == null) {
                ShowAuthorityWorld(world, held);
                // Records the frame, so ContinueShowing below skips the frame in which the first
                // world was already started.
                shownFirstFrame = Time.frameCount;
            }
            // Unpinning happens only after the show, so the world stays pinned throughout it.
            unpin?.Invoke();
            // A world that arrived during preparation is shown only once the first world is in
            // place, so it goes through the later-world path.
            if (newer != null && View != null && View.World != null) ShowAuthorityWorld(newer, false);
        }
        RockRenderer.ContinueInitialPlacement();
        if (Animals != null) Animals.ContinueDay();
        View?.Cells?.Restoration?.ContinueBlur();
        View?.Cells?.Health?.Field?.ContinueBlur();
        View?.Cells?.ForestFloor?.ContinueBlur();
        if (TrunkGrid.Pending) TrunkGrid.Upload();
        // Under the loading screen a frame may spend more than a played one.
        float Budget(float played) =>
            LoadingStatus.Step != null ? Mathf.Max(WorldView.ShowBudgetMs, CoveredShowBudgetMs) : played;
        // Under the loading screen, Budget gives the larger of the show budget and
        // CoveredShowBudgetMs. In play, it gives the played budget unchanged.
        if (View != null && View.ShowingWorld && shownFirstFrame != Time.frameCount)
            View.ContinueShowing(Budget(WorldView.ShowBudgetMs));
        View?.WakeDecor(Budget(WorldView.ShowBudgetMs));
        View?.ContinueLater(Budget(WorldView.LaterBudgetMs));
        // Once a world is fully shown, what only the build needed is let go.
        if (View != null && View.World != null && !View.ShowingWorld && cornersForgotten != Ground) {
            // cornersForgotten stores the Ground instance, so the release runs once per ground. A
            // new ground after travel runs it again.
            cornersForgotten = Ground;
            using (Torlavex.PerfMarkers.Load("ForgetCorners").Auto()) Ground?.Surface.ForgetCorners();
            using (Torlavex.PerfMarkers.Load("ReleaseUnusedMeshes").Auto()) ModelLibrary.Load()?.ReleaseUnusedMeshes();
            using (Torlavex.PerfMarkers.Load("UnloadSpeciesLeftBehind").Auto())
                if (traveled) UnloadSpeciesLeftBehind();
        }
        // An estimated framing follows the screen's shape.
        if (CameraController == null || !(Site?.cameraFraming?.estimated ?? false)) return;
        Camera cam = CameraController.GetComponent<Camera>();
        // The framing is recomputed only when the aspect is positive and has changed. Only
        // maxDistance is updated.
        if (!(cam.aspect > 0f) || Mathf.Approximately(cam.aspect, framedAspect)) return;
        framedAspect = cam.aspect;
        CameraController.maxDistance = Torlavex.CameraControl.SiteCameraFraming.Compute(
            Site, GroundY, cam.aspect, CameraController.RestFieldOfView).MaxDistance;
    }

    // ---------------- Server / authority ----------------

    /// <summary>The server this session runs against, resolved once from the launch
    /// settings with DefaultServer behind them; SwitchServer replaces it.</summary>
    ServerSetting LaunchServer => launchServer ?? (launchServer = ServerSetting.ForLaunch(DefaultServer));

    /// <summary>The server a build talks to when nothing at launch names another
    /// (see ServerSetting.ForLaunch).</summary>
    string DefaultServer => Application.isMobilePlatform
        ? "https://play.example"
        : "https://play.example";
    public Torlavex.Net.ServerSetting Server => LaunchServer;
    static ServerSetting LoadSavedOrNull() {
        return ServerSetting.LoadSaved();
    }

    /// <summary>Opens the server picker, prefilled with the given server or the
    /// launch server; a pick switches the server.</summary>
    public ServerPicker OpenServerPicker(ServerSetting prefill) =>
        ServerPicker.Open(ServerPicker.Purpose.Settings, prefill ?? LaunchServer, SwitchServer, null);

    /// <summary>Connects to another server from now on, saving the setting first.</summary>
    public void SwitchServer(ServerSetting setting) {
        // A setting whose server does not normalize is rejected before anything is saved or
        // changed.
        if (ServerSetting.Normalize(setting.Server) == null) {
            Debug.LogError("Not a server address: " + setting.Server); return;
        }
        setting.Save();
        Debug.Log("World server changed to " + setting.Server + "; reconnecting.");
        // The worlds cached from the old server must not come back behind it.
        ForgetServerWorlds(LaunchServer?.Server);
        // Assigned only after ForgetServerWorlds has read LaunchServer, so the worlds forgotten
        // are the old server's.
        launchServer = setting;
        // Out of a field back to the globe first.
        if (Director != null && Director.Current != GameDirector.Mode.Globe) Director.ReturnToGlobe();
        // Feature knowledge from the old server is forgotten and the director refreshes before
        // reconnecting.
        ServerFeatures.Forget();
        Director?.RefreshFeatures();
        ConnectAsync();
    }

    /// <summary>The config the checks connect with: the launch server, without storing a token.</summary>
    public AuthorityConfig AuthorityConfigForChecks() => new AuthorityConfig {
        BaseUrl = LaunchServer.Server,
        PersistToken = false,
        SiteId = siteId
    };

    /// <summary>A config to open a site on the launch server: name and world from the
    /// command line, the token from a reopened sign-in, else -tokenFile, else the
    /// configured authority.</summary>
    public AuthorityConfig AuthorityConfigFor(string site) => new AuthorityConfig {
        BaseUrl = LaunchServer.Server,
        DisplayName = CommandLine("-playerName"),
        WorldNamespace = WorldNamespaceFor(site, CommandLine("-world") ?? authority.WorldNamespace),
        Token = ReopenedToken
                ?? (CommandLine("-tokenFile") is string f ? System.IO.File.ReadAllText(f).Trim()
                                                              : authority.Token),
        PersistToken = ReopenedToken == null && CommandLine("-tokenFile") == null && authority.PersistToken,
        SiteId = site
    };

    /// <summary>Token of a signed-URL sign-in: preferred over the command line's
    /// and the configured one.</summary>
    public string ReopenedToken { get; set; }

    /// <summary>
    /// Returns the argument after the named flag, or null. For example, ["-world","w2"] gives "w2"
    /// for -world, and ["-world"] alone gives null.
    /// </summary>
    static string CommandLine(string name) {
        string[] args = LaunchArguments.All;
        int i = Array.IndexOf(args, name);
        if (i < 0 || i + 1 >= args.Length) return null;
        return args[i + 1];
    }

    /// <summary>Synchronous callers run the timed steps to the end at once.</summary>
    public void Build(Camera targetCamera = null) {
        // Same pattern as SwitchSite. The false argument goes to BuildSteps, and Building is
        // cleared after the last step.
        System.Collections.IEnumerator steps = BuildSteps(targetCamera, false);
        var total = System.Diagnostics.Stopwatch.StartNew();
        while (steps.MoveNext()) RunNested(steps.Current, total);
        Building = false;
    }

    /// <summary>The data pass's numbers of its last run, for the checks to read.</summary>
    public static (string data, double wall)? LastDataAndGround { get; private set; }

        // ---------------- Camera "real eye" ----------------

    /// <summary>The walls the camera's eye is kept out of: the walk-ins, the
    /// structures with their lanai decks and parts, and the site's animal obstacles.</summary>
    public static List<Torlavex.CameraControl.EyeLevel.Obstacle> CameraObstacles(
            Torlavex.World.SiteData site, Func<float, float, float> ground,
            Func<Vector2, float> tops = null) =>
        CameraObstacles(site, ground, tops, out _);

    /// <summary>Also hands back the wooden gate's walls, closed and open, for the
    /// gate walk to swap between.</summary>
    public static List<Torlavex.CameraControl.EyeLevel.Obstacle> CameraObstacles(
            Torlavex.World.SiteData site, Func<float, float, float> ground,
            Func<Vector2, float> tops, out GateWalk gates) {
        // gates is always assigned. Its lists stay empty unless the site has a wooden gate on the
        // backyard site.
        gates = new GateWalk();
        var list = new List<Torlavex.CameraControl.EyeLevel.Obstacle>();

        // Walk-ins: exactly the walls that are drawn.
        var walkins = site == null ? new List<Torlavex.World.SiteProps.PlacedWalkIn>()
                                   : Torlavex.World.SiteProps.WalkIns(site, ground);
        // Walk-in ids are recorded so that animal obstacles with the same id are skipped below and
        // not added twice.
        var claimed = new HashSet<string>();
        var roofFloors = new List<Vector2[]>();           // the walk-in lanais, for the under-a-floor tests below
        foreach (var ni in walkins) {
            // Walk-in walls reach 2 m below their floor and ObstacleTop above their height. The
            // eye is never let over them.
            claimed.Add(ni.Id);
            foreach (var (ring, floor, height) in ni.Walls)
                list.Add(new Torlavex.CameraControl.EyeLevel.Obstacle(ring, floor - 2f, height + ObstacleTop,
                    float.PositiveInfinity, null, false, false));
            // A floor raised clear of the ground counts as a deck.
            if (ni.Roof.Length >= 3
                && ni.Floor[0].y - ground(ni.Floor[0].x, ni.Floor[0].z) >= LanaiFloorRise)
                roofFloors.Add(System.Array.ConvertAll(ni.Floor, c => new Vector2(c.x, c.z)));
        }

        // Each structure's walled shell, up to a ridge above its ground.
        var infrastructure = site?.infrastructure ?? new List<Torlavex.World.SiteData.Structure>();
        foreach (var s in infrastructure) {
            // Footprints with fewer than three points cannot enclose an area and are skipped.
            if (s.footprint == null || s.footprint.Count < 3) continue;
            var ring = new Vector2[s.footprint.Count];
            float lowest = float.MaxValue, highestGround = float.MinValue;
            for (int i = 0; i < ring.Length; i++) {
                var p = s.footprint[i];
                ring[i] = new Vector2(p.x, p.z);
                float gy = ground(p.x, p.z);
                lowest = Mathf.Min(lowest, gy);
                highestGround = Mathf.Max(highestGround, gy);
            }
            // The structure's footprint is projected onto x and z. Its bottom is 2 m under the
            // lowest ground beneath any corner.
            float baseY = ground(s.center.x, s.center.z);
            // For example, with highest corner ground at 10, centre ground at 9.5 and heightMeters
            // 4, the ridge is 10 + 1.25 × 4 = 15. Heights under 1 m count as 1.
            float ridgeY = Mathf.Max(highestGround, baseY) + 1.25f * Mathf.Max(1f, s.heightMeters);
            list.Add(new Torlavex.CameraControl.EyeLevel.Obstacle(
                World.Buildings.HouseShape.WalledOutline(s) ?? ring,
                lowest - 2f, ridgeY, float.PositiveInfinity, tops, false, false));
            // A lanai's deck: the eye may not stand under it; it starts 0.35 m above
            // the deck's underside.
            var lanaiDeck = World.Buildings.HouseShape.LanaiRoofOutline(s);
            // The deck obstacle runs from 0.35 m above the deck's underside up to the ridge.
            if (lanaiDeck != null)
                list.Add(new Torlavex.CameraControl.EyeLevel.Obstacle(
                    lanaiDeck, baseY + World.Buildings.HouseShape.Underside(s) + 0.35f,
                    ridgeY, float.PositiveInfinity, null, false, false));
            // Attached parts, up to the structure's ridge.
            foreach (var part in s.parts ?? new List<Torlavex.World.SiteData.Part>()) {
                // Parts whose footprint Flat cannot turn into a ring are skipped. A part's own top
                // is ignored in favour of the structure's ridge.
                var base_ = Flat(part.footprint, ground);
                if (base_ == null) continue;
                var (pr, pb, _) = base_.Value;
                list.Add(new Torlavex.CameraControl.EyeLevel.Obstacle(
                    pr, pb - 2f, ridgeY, float.PositiveInfinity, tops, false, false));
            }
        }

        // Rock wall heights come from the site's rock wall overrides; a wall without
        // one gets no height limit.
        var heights = new Dictionary<string, float>();
        // Rock wall overrides are loaded only when at least one rock-wall obstacle exists.
        if (site is { animalObstacles: not null }
            && site.animalObstacles.Exists(o => o.kind == "rock-wall"))
            foreach (var w in World.SiteGardenFeatures.LoadRockWalls(site.siteId))
                heights[w.Id] = w.Height;
        var obstacles = site?.animalObstacles ?? new List<Torlavex.World.SiteData.AnimalObstacle>();
        foreach (var o in obstacles) {
            // Slippers, the lanai deck and the walk-ins above are not walls here.
            if (o.kind == "slippers" || o.kind == "lanai-deck" || claimed.Contains(o.id))
                continue;
            var flat = Flat(o.points, ground);
            if (flat == null) continue;
            var (ring, floor, ridge) = flat.Value;
            // The height is looked up by the id up to its first '#'. For example, "w3#2" uses the
            // height of "w3".
            string wallId = o.id?.Split('#')[0];
            // Rock walls are capped at their override height times WallStoneTop. Every other
            // obstacle gets no cap, and neither does a rock wall that is missing an override.
            float heightTop = o.kind == "rock-wall" && wallId != null && heights.TryGetValue(wallId, out float rh)
                ? rh * WallStoneTop : float.PositiveInfinity;
            if (o.kind == "rock-wall" && float.IsPositiveInfinity(heightTop))
                Debug.LogError("Camera obstacles: the rock wall " + o.id + " has no height in SiteOverrides rockWalls, "
                    + "so the eye cannot hop it or stand on it. Export the site again.");
            // An obstacle whose middle lies under a raised walk-in floor is walkable.
            bool walkable = roofFloors.Exists(deck =>
                Torlavex.CameraControl.EyeLevel.Inside(deck, Middle(ring)));
            // Walkable obstacles are those lying under a raised walk-in floor.
            var algo = new Torlavex.CameraControl.EyeLevel.Obstacle(ring,
                floor - 2f,
                ridge + ObstacleTop,
                heightTop,
                o.kind == "rock-wall" ? null : tops, walkable, false);   // rock walls rebuild their own wedges
            list.Add(algo);
            // The gate's full ring becomes its closed state. Its two posts, at the same bottom and
            // top, become its open state.
            if (o.kind == "wooden-gate" && site.siteId == "backyard") {
                gates.Closed.Add(algo);
                foreach (var p in GatePosts(ring))
                    gates.Open.Add(new Torlavex.CameraControl.EyeLevel.Obstacle(p, floor - 2f, ridge + ObstacleTop,
                        float.PositiveInfinity, tops, false, false));
            }
        }
        return list;
    }

    // Follows the wooden gate's switch into the eye's obstacles. The switch can
    // change at any frame, so the walls are re-banked then -- only then, not per frame.
    void WatchGates(GateWalk walk, List<Torlavex.CameraControl.EyeLevel.Obstacle> obstacles) {
        // The handler from an earlier call is removed first, so repeated calls never stack
        // handlers on the gates.
        if (watchedGates != null) watchedGates.WalkOpenChanged -= gateWalkSwap;
        watchedGates = World.SiteProps.Gates;
        // The delegate is kept in gateWalkSwap so the exact same instance can be removed later.
        gateWalkSwap = (bool open) => walk.Show(obstacles, open);
        watchedGates.WalkOpenChanged += gateWalkSwap;
        // The current gate state is applied once now, since the event only fires on later changes.
        walk.Show(obstacles, watchedGates.WalkOpen);
    }

    /// <summary>The wooden gate's two posts: the thin runs at the outer ends of its
    /// ring, which stay put when the leaf is walked through.</summary>
    public static Vector2[][] GatePosts(Vector2[] ring) {
        // lo and hi bound the ring along the gate's longest edge. acrossLo and acrossHi bound it
        // across that edge.
        var (center, along, across) = GateAxes(ring);
        float lo = float.MaxValue, hi = float.MinValue, acrossLo = float.MaxValue, acrossHi = float.MinValue;
        foreach (var v in ring) {
            float alongAt = Vector2.Dot(v - center, along), acrossAt = Vector2.Dot(v - center, across);
            lo = Mathf.Min(lo, alongAt); hi = Mathf.Max(hi, alongAt);
            acrossLo = Mathf.Min(acrossLo, acrossAt); acrossHi = Mathf.Max(acrossHi, acrossAt);
        }
        // Each post is 0.14 m long along the gate. For example, with an along range of −1.5 to
        // 1.5, the posts span −1.5 to −1.36 and 1.36 to 1.5, each the gate's full depth.
        const float Post = 0.14f;
        Vector2[] Box(float from, float to) => new[] {
            center + along * from + across * acrossLo, center + along * to + across * acrossLo,
            center + along * to + across * acrossHi, center + along * from + across * acrossHi };
        return new[] { Box(lo, lo + Post), Box(hi - Post, hi) };
    }

    /// <summary>The gateway's middle and the direction across the gate's longest
    /// side that faces the site's origin.</summary>
    public static (Vector2 at, Vector2 outward) Gateway(Vector2[] ring) {
        // The across direction is flipped to point toward the origin. For example, a centre at
        // (5,0) with across (1,0) gives a negative dot product, so (−1,0) is returned.
        var (center, along, across) = GateAxes(ring);
        return (center, Vector2.Dot(-center, across) >= 0f ? across : -across);
    }

    /// <summary>
    /// Axes come from the ring's longest edge, normalised. A later edge replaces the axis only if
    /// it is strictly longer, so the first of equal edges wins.
    /// </summary>
    static (Vector2 center, Vector2 along, Vector2 across) GateAxes(Vector2[] ring) {
        Vector2 axis = Vector2.zero;
        for (int i = 0; i < ring.Length; i++) {
            Vector2 edge = ring[(i + 1) % ring.Length] - ring[i];
            if (edge.sqrMagnitude > axis.sqrMagnitude) axis = edge;
        }
        axis.Normalize();
        // across is along turned a quarter turn counter-clockwise. For example, along (1,0) gives
        // across (0,1).
        return (Middle(ring), axis, new Vector2(-axis.y, axis.x));
    }
}

}
