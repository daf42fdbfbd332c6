/*
 * Decides at start whether the app opens on the planetary view or on one site, then builds that
 * site behind a loading screen and attaches play and the planetary view to it. Start settles the
 * site and the connect flag from launch arguments, a tutorial left open on the device and the
 * packs the device holds, then starts the StartSite coroutine. StartSite runs BuildSteps and then
 * AttachPlaySteps through Guarded, so any exception becomes a failure value instead of stopping
 * the coroutine, and it attaches GameDirector only when both succeed. A failure is turned into a
 * loading-screen explanation chosen by exception type; RetryStart and UseServerAfterFailedStart
 * run the whole coroutine again from the top. After a success the class wires the static problem
 * callbacks to the Hud and attaches any requested diagnostics; it also supplies the clocks,
 * records failed connections, saves the world cache on pause and quit, and frees species buffers
 * nothing draws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Packs;
using Torlavex.Tutorials;
using Torlavex.Net;
using Torlavex.Globe;
using Torlavex.Grass;
using Torlavex.Ground;
using Torlavex.Live;
using Torlavex.Photo;
using Torlavex.Vegetation;
using Torlavex.Vegetation.Fallen;
using Torlavex.World;
using static Torlavex.World.SiteProps;
using Torlavex.UI;
using UnityEngine;

using Torlavex.Play;

namespace Torlavex
{
    /// <summary>Builds the configured site at start when <c>buildOnStart</c> is set, and connects it when <c>connectOnStart</c> is set.</summary>
    public sealed partial class SiteBootstrap : MonoBehaviour, ISiteHost, ICharacterCreator, ICharacterLab, IDogLab, IFieldOpening, IGraphicsMap
    {
        /// <summary>
        /// Created on first read of Dev and reused for the rest of the component's life.
        /// </summary>
        private FieldDev3D dev;
        /// <summary>
        /// Kept here as well as on SelectionMarks, so the value survives while SelectionMarks is
        /// still null.
        /// </summary>
        private bool guideHeld;
        /// <summary>
        /// Cached rock piles of the site named in rockPilesSite; RockPiles reloads both together
        /// when the site id changes.
        /// </summary>
        private List<(Vector2 center, float radius)> rockPiles;
        private string rockPilesSite;

        [Header("Materials (created by Torlavex ▸ Setup Project)")]
        public Material groundMaterial;
        public Material landMaterial;
        public Material oceanMaterial;
        public Material structureMaterial;
        public Material skyboxMaterial;
        public Material ghostMaterial;
        [Tooltip("Torlavex/Surroundings: roofs and roads around the estimated sites.")]
        public Material surroundingsMaterial;

        private bool packsPending;
        /// <summary>
        /// True only while BuildSteps runs on a start that opens on the planetary view; it is reset
        /// after the guarded build whether that build failed or not.
        /// </summary>
        private bool buildingBehindGlobe;
        private const float WorldForPacksSeconds = 30f;

        /// <summary>How long the build waits for the first song to start playing.</summary>
        private const float FirstSongWait = 1f;
        /// <summary>
        /// Set by Start when it reopens a site whose tutorial was left open; StartSite then opens
        /// the start marker even though the start is not on the globe.
        /// </summary>
        private bool reopensTutorial;
        /// <summary>
        /// Makes the startup link apply once per run: a retried StartSite does not save the link's
        /// server again or override a server chosen since.
        /// </summary>
        private bool startupLinkApplied;
        private bool undrawableBound;
        private bool undrawableNoticeDue;
        private JObject heldWorld;
        private bool firstWorldSeen;
        private SiteController boundController;
        private bool traveled;
        private GroundBuilder cornersForgotten;
        private List<string> demandSpecies;
        public const string ShowingWorld = "Showing the world";
        private (JObject, bool, Task, Action) preparing;
        private JObject preparedFirst;
        private JObject newerThanPreparing;
        private const float CoveredShowBudgetMs = 16f;
        public const float TestSlowWorldSeconds = 25f;
        private const float StartWorldWaitSeconds = 15f;
        /// <summary>
        /// The server the start connects to; the startup link, the first-choice picker and a server
        /// chosen after a failed start each write it.
        /// </summary>
        private ServerSetting launchServer;
        private SwingingGates watchedGates;
        private Action<bool> gateWalkSwap;
        public const float ObstacleTop = 2.2f;
        private const float LanaiFloorRise = 0.3f;
        public const float WallStoneTop = 1.011f;
        private Torlavex.Character.CharacterStage characterStage;
        private CharacterCatalog characterCatalog;
        private bool characterCatalogRead;
        private Torlavex.Character.CharacterStage labStage;
        private CastCatalog labCatalog;
        private bool labCatalogRead;
        private DogStageLab dogLabStage;
        private DogLabCatalog dogLabCatalog;
        private bool dogLabCatalogRead;
        private float? gatesHeld;
        private FieldFlip fieldFlip;
        private const float GatePerchReach = 0.9f;
        public const float GateViewTop = 1.3f;
        private GraphicsMapVisit graphicsMap;
        private string ownSite;
        private (bool, float, SiteSeasons.SkyChoice, int?)? pictureBeforeMap;
        private GraphicsTest graphicsCurrent;
        private string graphicsProblem;
        private string graphicsBusyText;
        private bool graphicsRequesting;
        private WorldSession graphicsWaitSession;
        private bool graphicsWaitArrived;
        private bool graphicsWaitShown;
        private bool graphicsLeaving;
        private ScalePost graphicsPost;
        private GraphicsTest graphicsAnimalsOf;
        private WorldView graphicsGoatView;
        private AmbientScene graphicsChickenScene;
        private bool startMarkerOpen;


        /// <summary>Development commands for the running site.</summary>
        public IFieldDev Dev => dev ?? (dev = new FieldDev3D(this));
        /// <summary>
        /// Null when there is no Glint.
        /// </summary>
        public string GlintHere() => Glint?.Here();
        bool ISiteHost.HasVolunteerGlint => Glint != null;

        /// <summary>A guide gained the entrance trust this session (tf-sz649w) -- the start hands it on (tf-vcr3qf).</summary>
        public event Action<string, string, string, bool> VolunteerGreeted;

        /// <summary>
        /// Does nothing when there is no Glint.
        /// </summary>
        void ISiteHost.ResetVolunteerGlint() => Glint?.ResetForRestart();

        object ISiteHost.Ground => Ground;

        /// <summary>
        /// Ignored while SelectionMarks does not exist yet.
        /// </summary>
        public void MarkGoal(TutorialGuide.YardGoal? goal)
        { if (SelectionMarks != null) SelectionMarks.MarkedGoal = goal; }

        #region Play view

        /// <summary>Keep the tutorial's entrance marks lit the whole time its world window is up (tf-tnuzki).</summary>
        public void HoldGuide(bool held)
        {
            // Stored first so the field holds the request even when SelectionMarks is still null.
            guideHeld = held;
            if (SelectionMarks != null) SelectionMarks.GuideHeld = held;
        }

        /// <summary>The resting-sit loop (the "Rest" panel switch, kept from tf-aex4ek by tf-sz55n2) -- rebuilt from live
        /// objects on every read, nothing cached.</summary>
        public Torlavex.CameraControl.IRestSit RestSit() =>
            Torlavex.CameraControl.RestSit.For(CameraController);

        /// <summary>The garden camera's free view (tf-edjl58) -- rebuilt on every read like <see cref="RestSit"/>.</summary>
        public Torlavex.CameraControl.IShotView ShotView() =>
            CameraController == null ? null : Torlavex.CameraControl.ShotView.For(CameraController);

        /// <summary>The rock piles exercising stands read as decor (tf-vylku2) -- XZ center and radius, read again
        /// only when the site changes.</summary>
        public IReadOnlyList<(Vector2 center, float radius)> RockPiles
        {
            // The site id is null while no site is loaded, and null is a valid key: with no site
            // loaded, the first read loads the piles for a null id and later reads reuse them.
            get
            { var id = Site?.siteId;
              // Example: reading on site A loads A's piles; reading again on A reuses the list;
              // once Site becomes B, the ids differ and B's piles replace the cache.
              if (rockPiles == null || rockPilesSite != id)
              { rockPiles = SiteGardenFeatures.LoadRockPiles(id).Select(pile => (pile.Center, pile.Radius)).ToList();
                rockPilesSite = id; }
              return rockPiles; }
        }

        string ISiteHost.siteId => siteId;
        Material ISiteHost.ghostMaterial => ghostMaterial;
        /// <summary>
        /// The host offers no plant or decor pictures through the interface: both always read null.
        /// </summary>
        IPlantPictures ISiteHost.Pictures => null;
        IDecorPictures ISiteHost.DecorPictures => null;
        IWorldView ISiteHost.View => View;
        ILivingWorld ISiteHost.Living => Living;
        ISiteLighting ISiteHost.Lighting => Lighting;
        ITravel ISiteHost.Director => Director;
        ISiteCamera ISiteHost.CameraController => CameraController;

        #endregion

        /// <summary>The map of the site id actually loaded.</summary>
        public string MapId => SiteProject.MapOf(siteId);
        public SiteData Site { get; private set; }
        public GroundBuilder Ground { get; private set; }
        public SiteLighting Lighting { get; private set; }
        public SiteSeasons Seasons { get; private set; }

        public MappedCanopies Canopies { get; private set; }
        public VegetationRenderer Vegetation { get; private set; }
        public CameraControl.SiteCameraController CameraController { get; private set; }
        public Transform WorldRoot { get; private set; }
        public GameObject Infrastructure { get; private set; }
        public WorldView View { get; private set; }
        public TimelapseRecorder Timelapse { get; private set; }
        private LivingWorld living;
        private Ambience ambience;
        private CanopyShadows canopyShadows;
        private GrassRenderer grassRenderer;
        private RockRenderer rockRenderer;
        private (bool walking, Tool tool, string detail, bool pinned)? carried;
        public WorldSession Session { get; private set; }
        public SiteController Controller { get; private set; }
        public Hud Interface { get; private set; }
        public BlockedFeedback BlockedHexes { get; private set; }
        public SelectionOverlay SelectionMarks { get; private set; }

        /// <summary>Empty when connected.</summary>
        public string ConnectionError { get; private set; }

        /// <summary>The kind of problem sign-in hit. Nothing when connected.</summary>
        public SiteProblem ConnectionProblem { get; private set; }
        
        /// <summary>
        /// Each FailConnection call adds one; a successful connect does not reset it here.
        /// </summary>
        public int ConnectionFailures { get; private set; }
        
        /// <summary>
        /// True when this component is meant to connect and no session exists yet, including after
        /// a failed connect.
        /// </summary>
        public bool NeedsSession => connectOnStart && Session == null;
        float framedAspect;

        /// <summary>A test or a headless run gathers its own views and must not play the first world's
        /// free running back over it.</summary>
        public static bool AutomationRun => PlayerCapture.Requested
            || PlayerSelfTest.Requested
            || PlayerBenchmark.Requested
            || Flythrough.Requested
            || LoadBenchmark.Requested
            || GraphicsTestCapture.Requested;

        /// <summary>
        /// Records the failure before anything reacts to it, so code that reads ConnectionProblem
        /// or ConnectionError in response already sees the new values.
        /// </summary>
        void FailConnection(SiteProblem problem, string message, int status = 0)
        {
            // Zero when the caller has no status code to report.
            ConnectionStatus = status;
            ConnectionProblem = problem;
            ConnectionError = message;
            ConnectionFailures++;
            // A click that loaded nothing reports nothing (tf-ww7ky1): the start marker ends with the loading screen.
            EndStartMarker(false, "the connection failed");
            // A failed connect for the site being built reads as "this world is not ready" (tf-w4h0l1): the
            // planetary view waits on such a world, and must see the failed connect instead of waiting for it.
            PackTravel.WorldFailed(siteId, new AuthorityException(message, true, 0, null, problem));
        }

        /// <summary>
        /// Written only together with ConnectionProblem and ConnectionError; zero means no status
        /// came with the failure.
        /// </summary>
        public int ConnectionStatus { get; private set; }

        /// <summary>A fixed clock used in place of the system clock when there is no session.</summary>
        public double? FixedServerNow { get; set; }
        
        /// <summary>The server's clock, or the system clock when there is no server.</summary>
        public double ServerNow => Session != null
            ? presentationClock.WorldNow(Session.ServerNowMs, Controller != null && Controller.WorldTimeStands || PhotoMode.Frozen)
            : (FixedServerNow ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        
        /// <summary>
        /// Same source as ServerNow, but it passes no standing flag to the presentation clock, so
        /// action times do not follow a world whose time stands or a frozen photo mode; without a
        /// session both fall back to FixedServerNow, then to the system clock in Unix milliseconds.
        /// </summary>
        public double ActionNow => Session != null
            ? presentationClock.Now(Session.ServerNowMs)
            : (FixedServerNow ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        /// <summary>The moment the animals were frozen at, when the world records it as a whole number
        /// ('since'); otherwise <see cref="ServerNow"/>.</summary>
        private double AmbientAnimalClock =>
            (View?.World?["animalsFrozen"]?["since"] as JValue) is { Type: JTokenType.Integer } since
                ? (double)since
                : ServerNow;

        /// <summary>The current ground height at a point, for anything the bootstrap places
        /// (simulators etc.). Sea level, or 0, before the ground exists.</summary>
        public float GroundY(float x, float z) => Ground?.Surface.Sample(x, z) ?? Site?.seaY ?? 0f;

        #region Persistent world cache

        /// <summary>Whether this run keeps a copy of the world's records (tf-t6k7zk).</summary>
        private static bool? worldCacheEnabled;
        private WorldCache.Key worldCacheKey;
        private float worldCacheSavedAt;

        /// <summary>How often an open site's records are written out (tf-t6k7zk), and how soon the first time.</summary>
        private const float WorldCacheSaveSeconds = 300f, WorldCacheFirstSaveSeconds = 60f;

        /// <summary>How long closing waits for the records to reach the disk -- on the phone the OS gives a
        /// quitting app only a moment, and a write it cut off is a cache the next start throws away.</summary>
        private const double WorldCacheQuitWaitSeconds = 2;

        private static bool lowMemoryHooked;
        public const string WorldCacheNoticeKey = "world-cache";

        #endregion
        
        /// <summary>
        /// BeforeSceneLoad runs this before any scene object exists, so the music starts before
        /// Start below and can already be loading when StartSite waits for it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void MusicAtGameLoad() => MusicPlayer.Launch(onAtFirst: true).FirstHeard += clip =>
        {
            // Marks the timeline only while it is still open; a song first heard after startup
            // finished adds no mark.
            if (!StartupTimeline.Finished) StartupTimeline.Mark("music first heard (" + clip + ")");
        };

        /// <summary>
        /// Start only settles the site, the connect flag and where the view opens; all heavy work
        /// happens in the StartSite coroutine, after the loading screen paints.
        /// </summary>
        private void Start()
        {
            FallMotions.RegisterSkinned();
            DeadTreeView.ApplyFeel();
            // Opens on the planetary view for the load benchmark's travels, for a self test that
            // asks for it, or in a normal run with neither -site nor -view site; example: a plain
            // launch opens the globe, and "-site X" opens site X directly.
            bool startOnGlobe = LoadBenchmark.Travels || PlayerSelfTest.StartsOnGlobe
                || (!AutomationRun && CommandLine("-site") == null && !(CommandLine("-view") == "site"));
            // A -site argument replaces the site id set in the scene.
            var requestedSite = CommandLine("-site"); if (requestedSite != null) siteId = requestedSite;
            // A local copy, so the fallback below can turn connecting off for this start without
            // clearing connectOnStart itself.
            bool connect = connectOnStart;
            // Reopen: the app went away inside a site's tutorial -- start on that site instead of the globe (tf-ovfcky).
            var reopening = ReopenSite(startOnGlobe);
            // A reopened tutorial site is built directly with startOnGlobe false and still fetches
            // packs and tiles as a globe start would.
            if (reopening != null) { siteId = reopening; startOnGlobe = false; reopensTutorial = true; Debug.Log("Reopen: the app closed in " + reopening + ", whose tutorial is in progress on this device; the start opens it (tf-ovfcky)."); PackPrefetch.OnStart(); TilePrefetch.OnStart(); }
            // The globe start's welcome site is whatever the device holds (tf-pgzhkc); the display site
            // only becomes the site on the device when nothing else is there.
            else if (startOnGlobe && buildOnStart && (CommandLine("-site") == null || LoadBenchmark.Travels))
            {
                // When PackStartup had to fall back, or -testCarriedStart names the site, the site
                // is built without connecting.
                siteId = PackStartup.Choose(siteId, out bool fellBack);
                var carriedStart = CommandLine("-testCarriedStart");
                if (carriedStart != null) { siteId = carriedStart; fellBack = true; }
                if (fellBack) connect = false;
                PackPrefetch.OnStart();
                TilePrefetch.OnStart();
            }
            // SafeStart has the last word on connect before the build starts.
            connect = SafeStart(connect, startOnGlobe);
            StartupTimeline.Mark("site start (" + siteId + ")");
            FixedCanvas.OpenDefaultWindow();
            // With neither buildOnStart nor connectOnStart set, Start does nothing more.
            if (buildOnStart) StartCoroutine(StartSite(startOnGlobe, connect));
            else if (connectOnStart) ConnectAsync();
        }

        /// <summary>
        /// A start that happened while the app sat in a site's tutorial (tf-ovfcky, tf-sz2zrt) reopens
        /// that site instead of the globe -- the player was mid-guidance, not playing the welcome flow.
        ///
        /// Only when it can really open: not when an earlier launch's LoadMarker.Found still names the
        /// site mid-load, and, with downloaded packs, only when the site is on the device.
        ///
        /// -testTutorialReopen="siteId" (tf-ehk5qx), in an automated run, plants a started tutorial
        /// record for the site right then and proceeds exactly as a reopen would.
        /// </summary>
        private string ReopenSite(bool startOnGlobe)
        {
            // The test record is planted before the checks below so TutorialResume.Site already
            // sees it.
            if (AutomationRun)
            {
                var planted = CommandLine("-testTutorialReopen");
                if (planted != null) TutorialResume.PlantForTest(planted);
            }
            // A reopen only replaces a plain globe start that builds and connects; an explicit
            // -site or a benchmark travel never reopens.
            if (!startOnGlobe || !buildOnStart || !connectOnStart || CommandLine("-site") != null || LoadBenchmark.Travels) return null;
            var site = TutorialResume.Site;
            if (site == null) return null;
            var loadFound = LoadMarker.Found;
            // A site whose previous load never finished is not opened straight away again; the
            // start falls back to the planetary view.
            if (loadFound != null && loadFound.Site == site) { Debug.Log("Reopen: " + site + " did not finish loading last time; the start opens the planetary view."); return null; }
            // With downloaded packs, a site whose packs are not on the device is not reopened,
            // since it could not be built without a download.
            if (PackAssets.Downloads && PackAssets.Catalog is PackCatalog reopenable && !PackStartup.OnDevice(reopenable, site)) return null;
            return site;
        }

        /// <summary>Separate so the loading screen is up BEFORE the ground is sculpted.</summary>
        private IEnumerator StartSite(bool startOnGlobe, bool connect)
        {
            // Created before any other step so that every failure below has a screen to report on.
            var loadingScreen = LoadingScreen.Show(opensProject: !startOnGlobe);  // behind the globe supervisor's screen on a globe start
            // What the dialog marks as in use: a launch-time override, read live (tf-x3qvjp).
            loadingScreen.CurrentServer = () => (LaunchServer)?.Server;
            // Another server from the screen's dialog: building again as if the app had started now with it (tf-9biwnw).
            loadingScreen.UseServer = setting => UseServerAfterFailedStart(loadingScreen, setting, startOnGlobe, connect);
            // Runs before the first yield, while the loading screen is fresh.
            if (PlayerSelfTest.Requested) PlayerSelfTest.BeforeStartupLoad(loadingScreen);
            yield return null;     // let the loading screen paint before any heavy work
            // Applied once per run; the saved setting also becomes the server this start connects
            // to.
            if (connectOnStart && !startupLinkApplied)
            {
                var opened = ServerPicker.StartupLink();
                if (opened != null)
                {
                    startupLinkApplied = true;
                    opened.Save();
                    launchServer = opened;
                    Debug.Log("The QR code link that opened the app names " + opened.Server + "; connecting to it.");
                }
            }
            // The picker's choice arrives through the callback; the coroutine waits frame by frame
            // until the picker finishes, and skips the wait when Open returns null.
            if (connectOnStart && ServerPicker.NeededAtStartup)
            {
                var picker = ServerPicker.Open(ServerPicker.Purpose.FirstLaunch, LoadSavedOrNull(),
                    setting => launchServer = setting);
                while (picker != null && !picker.Finished) yield return null;

            }

            // World first: ground and vegetation construction are the heaviest CPU work at startup.
            Exception failure = null;
            // Lets other code tell a build hidden behind the globe from one the player watches.
            buildingBehindGlobe = startOnGlobe;
            // The first song gets a moment to start before the build takes the main thread.
            float songWaitFrom = Time.realtimeSinceStartup;
            while (MusicPlayer.Current?.FirstSongLoading == true && Time.realtimeSinceStartup - songWaitFrom < FirstSongWait) yield return null;
            // Still loading after the wait: the build goes ahead and the log records that the
            // music was not heard.
            if (MusicPlayer.Current?.FirstSongLoading == true)
                Debug.Log(string.Format("Music: not heard after {0:0.#} s; the site build starts without it.", FirstSongWait));
            StartupTimeline.Mark("site build starts");
            // Written only while BuildStartedAt is negative, so a retried start keeps the time of
            // its first attempt.
            if (BuildStartedAt < 0) BuildStartedAt = Time.realtimeSinceStartup;
            if (connect && (startOnGlobe || reopensTutorial)) BeginStartMarker();          // tf-m9qcdr: behind the whole start, world build included
            // Guarded stores the first exception in failure and ends the build there instead of
            // throwing out of the coroutine.
            // The startup server test asks the stored server first, as a phone does at the door.
            if (StartupServerTest.Requested && connect) yield return Guarded(StartupServerTest.AskServer(AuthorityConfigForChecks()), error => failure = error);
            if (failure == null) yield return Guarded(BuildSteps(null, connect), error => failure = error);
            // Cleared on both paths, so a failed build does not leave the flag set.
            buildingBehindGlobe = false;
            if (failure == null) StartupTimeline.Mark("site built");
            if (failure == null)
            {
                // Everything that attaches to the built world is ready before the globe appears, so neither
                // the globe nor the site hears of the world through one that is not (tf-i4vmju).
                yield return Guarded(AttachPlaySteps(), error => failure = error);
                // Play is attached only to a fully built world, and the director only after play
                // is attached.
                if (failure == null)
                {
                    StartupTimeline.Mark("site play attached");
                    LoadingStatus.Set("Opening the planetary view");
                    // One frame lets the new status text show before GameDirector.Attach takes the
                    // main thread.
                    yield return null;
                    // Attach runs outside Guarded, so its exception is caught here into the same
                    // failure path.
                    try { Director = GameDirector.Attach(this, UnityEngine.Camera.main, startOnGlobe); }   // the globe supervises, even with no world connection
                    catch (Exception error) { failure = error; }
                }
            }
            // The checks run from the most specific kind of failure to the general case; without a
            // loading screen the failure is only logged.
            if (failure != null)
            {
                Debug.LogException(failure);
                // A start that fails says why (tf-m9qcdr, tf-9a2z9q): the loading screen carries the marker out.
                EndStartMarker(false, "the start failed");
                // Read before Fail, so the message names the step that was running when the
                // failure happened.
                var failedStep = LoadingStatus.Step;
                // A failed pack download is always offered a retry and another server, because the
                // download resumes.
                if (loadingScreen != null && failure is PackException)
                    loadingScreen.Fail("The app could not download the trees and ground of " + (Site?.name ?? siteId) + ".",
                        "Check the internet connection, then press “Retry”. The download continues where it stopped.",
                        failure.GetType().Name + ": " + failure.Message, () => RetryStart(loadingScreen, startOnGlobe, connect), LoadingScreen.ServerOffer.Choose);
                // A sign-in answer that names what is wrong gets its explanation instead of the raw query text
                // (tf-joif54, tf-g2wvrh); the developer line keeps the server's own words.
                else if (loadingScreen != null && failure is AuthorityException signIn && signIn.Problem != SiteProblem.None)
                {
                    // Turns the sign-in problem into the player's explanation, using the site name
                    // when the site data loaded and the id otherwise.
                    var text = SiteProblemText.For(signIn.Problem, Site?.name ?? siteId, siteId, AuthorityConfigForChecks().BaseUrl);
                    // A world the server has not loaded gets its own instruction in place of the
                    // text's action.
                    var action = signIn.Problem == SiteProblem.WorldNotLoaded
                        ? "Start Cylenex again and open the project from the planetary view. Its dialog lists your saved worlds." : text.Action;
                    // Keeps the server's own message after any developer note, so nothing from the
                    // exception is lost.
                    var developer = text.Developers != null ? text.Developers + " " + failure.GetType().Name + ": " + failure.Message : failure.GetType().Name + ": " + failure.Message;
                    // Only a network-access or access-denied problem offers another server; every
                    // other sign-in problem offers none.
                    var offer = signIn.Problem == SiteProblem.NetworkAccessRequired || signIn.Problem == SiteProblem.AccessDenied
                        ? LoadingScreen.ServerOffer.Choose : LoadingScreen.ServerOffer.None;
                    // The same two problems decide the retry, so a retry and a server choice
                    // always come together.
                    var again = signIn.Problem == SiteProblem.NetworkAccessRequired || signIn.Problem == SiteProblem.AccessDenied;
                    loadingScreen.Fail(text.Explanation, action,
                        developer,
                        // Only a problem the player can change is offered a retry (tf-g2wvrh).
                        again ? () => RetryStart(loadingScreen, startOnGlobe, connect) : null, offer);
                }
                else if (loadingScreen != null && failure is Torlavex.Vegetation.UnsupportedGpuException)
                {
                    // No retry and no server choice: retrying cannot give the device different
                    // graphics.
                    loadingScreen.Fail("This device's graphics cannot draw Cylenex's plants.",
                        "Cylenex needs a GPU with Vulkan, or with OpenGL ES 3.1 and compute shaders. Most phones from 2016 on have one.",
                        failure.GetType().Name + ": " + failure.Message, null, LoadingScreen.ServerOffer.None);
                }
                else if (loadingScreen != null)
                    loadingScreen.Fail("The app could not build " + (Site?.name ?? siteId) + " from its files" + (failedStep != null ? " (step \"" + failedStep + "\")" : "") + ".",
                        "Update or reinstall the app. If it happens again, copy the details and send them to the developers.",
                        failure.GetType().Name + ": " + failure.Message, null, LoadingScreen.ServerOffer.None);
                // Ends the start with no director attached; only the screen's retry or server
                // choice can run it again.
                yield break;
            }
            // From here on the director exists, so the lines below can use it.
            StartupTimeline.Mark("planetary view attached");
            // On a direct site start the screen stays up until FinishStartupScreen ends it; on a
            // globe start the status is cleared and the screen finishes at once.
            if (loadingScreen != null && !startOnGlobe) StartCoroutine(FinishStartupScreen(loadingScreen));
            else { LoadingStatus.Clear(); if (loadingScreen != null) loadingScreen.Finish(); }
            StartCoroutine(FirstFrame());

            // One frame passes before ApplyHeldWorld, so the finished screen and the first frame
            // get a frame first.
            yield return null;

            // Runs only after a successful start, once the director and play are in place.
            ApplyHeldWorld();

            // The controller has no reference to the director, so relay its corrective toasts through the director.
            Director.Toast += message => Controller?.DebugMessage(message);

            // A planted intent names its species, so the next growth stages for it are fetched (tf-0xhajm).
            SiteController.Queued = intent =>
            {
                // An intent that names no species fetches nothing.
                var species = StageGroupFetch.PlantedSpecies(intent);
                if (species != null) StageGroupFetch.Planted(species);
            };

            // Growth stages that could not load: Retry asks again; closing without a retry
            // dismisses the fetch and takes the player back to the globe.
            StageGroupFetch.Problem = (detail, retry) => Interface?.ShowProblem("Some plants cannot grow",
                new SiteProblemText("The app could not load the next growth stages of some plants. They keep their current stage.",
                    "Check the internet connection, then press “Retry”. A download continues where it stopped.",
                    "Developers: the details name each pack, what it is doing, and each pack host's answer; -packHost URL adds a host."),
                detail, retry, retried => { if (!retried) { StageGroupFetch.Dismissed(); Director?.ReturnToGlobe(); } });

            // Trees for this site that could not download (tf-721bqs): the same window with Retry, and a
            // close that takes the player back (tf-6zxh8a).
            PackTravel.Problem = (detail, retry) => Interface?.ShowProblem("Trees and plants are still loading",
                new SiteProblemText("The app could not download the full trees and plants of this site. Simple stand-ins draw them until they arrive.",
                    "Check the internet connection, then press “Retry”. The download continues where it stopped.",
                    "Developers: the details name the pack, each pack host and its answer; -packHost URL adds a host."),
                detail, retry, retried => { if (!retried) Director?.ReturnToGlobe(); });

            // The graphics card ran out of memory for the vegetation drawing buffers (tf-hpxm9b): the ground, the animals
            // and the rest of the site carry on without plants, and the buffer's name goes to the developers.
            VegetationRenderer.GpuProblem = (detail, retry) => Interface?.ShowProblem("Trees and plants are off",
                new SiteProblemText("The graphics card ran out of memory for the trees and plants. The ground, the animals and your actions still work.",
                    "Close other apps that use graphics, then press “Retry”.",
                    "Developers: the details name the buffer that failed (Runtime/GpuAllocation.cs)."),
                detail, retry, retried => { if (!retried) Director?.ReturnToGlobe(); });

            // Diagnostics attach after the view is real -- every test here reads those objects (tf-tbur9z).
            if (PlayerCapture.Requested)      PlayerCapture.Attach(this);
            else if (GraphicsTestCapture.Requested) GraphicsTestCapture.Attach(this);
            // Not chained with else: a self test can run alongside a capture or a graphics test.
            if (PlayerSelfTest.Requested)     PlayerSelfTest.Attach(this);
            // The GPU-driven bench takes precedence; the player benchmark attaches only when the
            // bench is not requested.
            if (GpuDrivenBench.Requested)     GpuDrivenBench.Attach(this);
            else if (PlayerBenchmark.Requested)    PlayerBenchmark.Attach(this);
            if (Flythrough.Requested)         Flythrough.Attach(this);
            if (LoadBenchmark.Requested)      LoadBenchmark.Attach(this);
            if (Grass.GrassBenchmark.Requested) Grass.GrassBenchmark.Attach(this, grassRenderer);
            // Attaches to this game object, unlike the checks above, which receive the bootstrap
            // itself.
            if (WindowScreenshot.Requested)   WindowScreenshot.Attach(gameObject);
        }
        
        /// <summary>Saves the world's records when the app goes to the background, and refreshes the
        /// session when it returns to the foreground.</summary>
        private void OnApplicationPause(bool paused)
        {
            // Going to the background passes false to SaveWorldCache; only quitting passes true.
            if (paused) SaveWorldCache("the app went to the background", false);
            else Session?.Resume("the app returned to the foreground");
        }

        /// <summary>
        /// The last chance to write the records before the app closes.
        /// </summary>
        private void OnApplicationQuit()
        {
            SaveWorldCache("the app quits", true);
        }

        /// <summary>
        /// Losing focus does nothing; regaining it resumes the session when one exists.
        /// </summary>
        private void OnApplicationFocus(bool focused) { if (focused) Session?.Resume("the app has focus again"); }

        /// <summary>
        /// The flags of the failed start are reused, so a retry takes the same path; the startup
        /// link stays applied, so it is not applied a second time.
        /// </summary>
        private void RetryStart(LoadingScreen failed, bool startOnGlobe, bool connect)
        {
            // The failed screen is destroyed before StartSite shows a new one, so two loading
            // screens are never up at once.
            if (failed != null) Destroy(failed.gameObject);
            LoadingStatus.Clear();
            StartCoroutine(StartSite(startOnGlobe, connect));
        }

        /// <summary>The start's answer to another server being named (tf-9biwnw, tf-g2wvrh): a name that is
        /// not a server address is refused; otherwise every world supervisor is dropped, the launch chain is
        /// re-pointed at the chosen server, the old server's capabilities are forgotten, and the whole world
        /// build runs again as though the app had just started.
        /// </summary>
        private void UseServerAfterFailedStart(LoadingScreen failed, ServerSetting setting, bool startOnGlobe, bool connect)
        {
            // A name that normalizes to null is refused and logged, and the failed screen stays up
            // for another choice.
            var normalized = ServerSetting.Normalize(setting?.Server);
            if (normalized == null) { Debug.LogError("Not a server address: " + setting?.Server); return; }
            Debug.Log("Startup: world server changed from " + (LaunchServer?.Server) + " to " + setting.Server + "; starting again.");
            // Leaving a server is a clean end, not a lost world (tf-f9f2p5): cancel any supervisor still running.
            WorldStoreKeeper.DropAll("the player chose another server");
            // The naming wins over a stale capability answer of the old server (tf-rlq35f).
            launchServer = setting;
            // The old server's capabilities are forgotten before the rebuild, so the new start
            // asks the chosen server.
            ServerFeatures.Forget();
            RetryStart(failed, startOnGlobe, connect);
        }

        /// <summary>Runs the inner steps one at a time and reports the first exception instead of throwing,
        /// so main-thread start-up failures can show on screen (e.g. an Android build without its text assets).</summary>
        private static IEnumerator Guarded(IEnumerator steps, Action<Exception> failed)
        {
            // Runs an IEnumerator and every IEnumerator it yields on one stack, so an exception at
            // any depth reaches the try below; a plain coroutine would let a nested step's
            // exception escape.
            var stack = new System.Collections.Generic.Stack<IEnumerator>();
            stack.Push(steps);
            while (stack.Count > 0)
            {
                object yielded;
                try
                {
                    bool hasNext;
                    // Each step runs inside its own performance marker, named after the enumerator
                    // that is running.
                    using (PerfMarkers.Step(stack.Peek()).Auto())
                        hasNext = stack.Peek().MoveNext();
                    // A finished enumerator is popped, and the next pass resumes the one that
                    // yielded it.
                    if (!hasNext) { stack.Pop(); continue; }
                    yielded = stack.Peek().Current;
                }
                catch (Exception e) { failed(e); yield break; }

                // A nested IEnumerator runs inline before its parent continues; any other value,
                // such as null or a wait, goes on to Unity. Example: A yields B, B yields null
                // twice and ends, A resumes; if B throws on its second step, failed gets that
                // exception once and the rest of A never runs.
                if (yielded is IEnumerator nested) stack.Push(nested);
                else yield return yielded;
            }
        }

        /// <summary>A world that kept a plant this device cannot draw (tf-vt7s2a) says so once, when play
        /// is up, instead of scenery quietly missing.</summary>
        private IEnumerator ShowUndrawable()
        {
            while (Building || Controller == null || Interface == null || !Interface.SiteMode) yield return null;
            // Waits until the site is built and play shows the site, then one more real-time
            // second, so the toast lands on a settled view.
            yield return new WaitForSecondsRealtime(1);
            // Cleared before listing, so a species that becomes undrawable later can set the
            // notice due again.
            undrawableNoticeDue = false;
            var names = new System.Collections.Generic.List<string>();
            // The undrawableShown set gives each species one mention per component; a species
            // without a catalog entry appears under its raw id.
            foreach (var species in WorldView.UndrawableSpecies)
                if (undrawableShown.Add(species)) names.Add(Controller.Catalog?.Get(species)?.name ?? species);
            // Every species was already reported: no message at all.
            if (names.Count == 0) yield break;
            // The reason VegetationRenderer detected (tf-1v4k80). Null when the renderer just is not there.
            var cause = VegetationRenderer.Unavailable;
            // Example: one new species named Oak with no known cause gives "This device cannot
            // draw this plant: Oak."; two species switch to "these plants" and join the names with
            // commas.
            var message = "This device cannot draw " + (names.Count == 1 ? "this plant" : "these plants")
                + ": " + string.Join(", ", names) + "." + (cause != null ? " The reason: " + cause + "." : "");
            Debug.LogWarning("Plants: " + message);
            // The same message goes to the log, the controller's console and the toast.
            Controller.DebugMessage(message);              // the editor console (SceneConsole)
            Interface.Toast?.Show(message, 12f);           // the first in-app notice (tf-vt7s2a)
        }
        
        /// <summary>True while a site is loading.</summary>
        public bool Building { get; private set; }
        
        /// <summary>Unless every species stays in memory (or -keepSpecies is given), removes the drawing buffers
        /// of species that neither this visit, the world view nor any ghost trees still draw (tf-pugeez).
        /// </summary>
        private void UnloadSpeciesLeftBehind()
        {
            // A device in the Full memory tier, or a run with -keepSpecies, keeps every species
            // loaded.
            if (MemoryTier.Current == MemoryTier.Tier.Full || LaunchArguments.Has("-keepSpecies")) return;
            // Gathered from three sources; any species missing from this set is unloaded below, so
            // a source left out would lose its buffers.
            var inUse = new HashSet<VegetationSpecies>();
            VegetationRenderer.AddSpeciesInUse(inUse);                  // this visit's own plants
            View?.AddSpeciesInUse(inUse);      // the stands other plants are seen through as they mature
            // GhostTrees are player-driven stands that keep their buffers after the site is gone.
            foreach (var g in FindObjectsByType<Torlavex.Vegetation.GhostTrees>(FindObjectsSortMode.None))
                g.AddSpeciesInUse(inUse);
            // Times only the unloading, for the log line below.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var removed = VegetationSpecies.UnloadUnused(inUse);
            Debug.Log($"Species: unloaded {removed.Count} that the site left behind ({string.Join(", ", removed)}) in {stopwatch.Elapsed.TotalMilliseconds:0} ms; {inUse.Count} drawn now.");
        }
    }
}
