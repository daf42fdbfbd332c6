/*
 * Runs the game's two modes, a spinning globe of places and one loaded site, and the animated
 * travel between them. Update runs a travel state machine each frame. Going in, a flight or a
 * wheel approach is followed by warm-up, photo, and then a landing or an arrival. Coming out, the
 * camera climbs, fades and swings the globe. A hex cover hides the switch until the target site is
 * built, shown and settled. Stalled loads are watched, the world is requested again, and failures
 * become problem dialogs with retry or start-over. Server health, access and feature switches are
 * checked in the background.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Packs;
using Torlavex.Touch;
using Torlavex.World;
using Torlavex.Ground;
using Torlavex.Live;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Profiling;
using Torlavex.UI;
using Torlavex.Tutorials;

namespace Torlavex.Globe
{
    /// <summary>
    /// Attach adds it to the SiteBootstrap's game object and wires the globe controller, both HUDs
    /// and the report hooks to it. Most state below is shared between Update, the travel steps and
    /// the problem handling, so a field set in one place is read several frames later by another.
    /// </summary>
    public sealed class GameDirector : MonoBehaviour, ITravel
    {
        /// <summary>
        /// Camera pitch used by both handoffs at a globe position and as the end pitch of the
        /// outward climb in LocalOut.
        /// </summary>
        private const float TopDown = 1.5697963f;

        /// <summary>
        /// Distance in meters that caps the blend band (Band's outer never exceeds it). A flight
        /// without an intro aims at 0.54 of it, and the fade-out climbs to at most 1.3 of it.
        /// </summary>
        private static readonly float Handoff = (float)GlobeMath.RadiusToMeters(1.0010202479987442);

        private SiteBootstrap bootstrap;
        private Camera viewCamera;
        private Travel travel;
        private ArrivalCamera arrival;
        /// <summary>
        /// Site id the current travel goes to. ReturnToGlobe also sets it to SiteProject, so Band
        /// reads the right place while leaving.
        /// </summary>
        private string targetProject;
        private NavigationFlight flight;
        private SiteTravelIntro intro;
        /// <summary>
        /// Set when the site was entered through an intro view. FinishHandoff then ends travel at
        /// once instead of landing.
        /// </summary>
        private bool introHandoff;

        private float elapsed;
        /// <summary>
        /// From 0 to 1, how far the flight or wheel approach has blended into the site.
        /// MarkerOpacity fades globe markers as one minus this weight.
        /// </summary>
        private float blendWeight;
        private bool blendStarted;

        /// <summary>
        /// Log-space camera zoom state. logDistance is the natural log of meters, and StepLogZoom
        /// moves it toward logTarget with logVelocity. Flight, landing, climb, fade and globe-out
        /// all share it, and HandGlobeBack passes it on to GlobeInput so the zoom carries on
        /// without a jump.
        /// </summary>
        private double logDistance, logVelocity, logTarget;
        private float startPitch, startYaw;
        private float landingPitch, landingDistance, landingYaw, orbitPitch;
        private bool groundLanding;
        private Vector3 startTarget, landingTarget;
        /// <summary>
        /// Overview frame computed in ReturnToGlobe. GlobeOut turns the globe to its latitude and
        /// longitude and zooms to its meters.
        /// </summary>
        private GlobeMath.Frame returnFrame;
        private Quaternion globeStart, globeTarget;
        /// <summary>
        /// OR-ed in on every GlobeRendering, so fog that was on in the site is remembered across
        /// repeated globe shows and turned back on by ShowSite.
        /// </summary>
        private bool fogWasOn;

        /// <summary>
        /// True while entering, when the cover waits for the site to be ready. False while
        /// returning, when the cover goes over the site during the climb.
        /// </summary>
        private bool coverInward;
        /// <summary>
        /// True after an entry through the wheel approach. That landing keeps the camera where it
        /// was, and a later return starts from the camera's own geographic point.
        /// </summary>
        private bool geographicSite;
        /// <summary>
        /// Latitude, longitude and heading of the camera when leaving a geographic site. It is null
        /// for a normal return, which starts from the site centre.
        /// </summary>
        private (double Lat, double Lon, float Heading)? returnView;
        /// <summary>
        /// Project under the wheel anchor, and whether a wheel entry was already tried for it. Only
        /// one attempt is made per aimed project until the aim changes or WheelZoomed re-arms it.
        /// </summary>
        private string eligibleId;
        private bool wheelAttempted;
        private bool connectionStarted;
        /// <summary>
        /// Task that flushes the current session's pending changes before the site is switched.
        /// Null means it has not started for this entry.
        /// </summary>
        private Task<bool> drain;
        /// <summary>
        /// Globe HUD switch waiting to run. It runs at once when not traveling, otherwise in Update
        /// on a frame later than the one ShowGlobe ran on.
        /// </summary>
        private bool globeInterfacePending;

        /// <summary>
        /// Per-frame limit in milliseconds from -revealSettle, parsed with the invariant culture. A
        /// missing, unparsable or non-positive value gives zero, which turns the settle wait off.
        /// </summary>
        private static readonly float RevealSettleMs = float.TryParse(LaunchArguments.Value("-revealSettle"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out float settleMs) && settleMs > 0 ? settleMs : 0f;

        /// <summary>
        /// RevealSettled needs this many frames in a row within RevealSettleMs, or else
        /// SettleLimitSeconds spent under the cover, before the reveal may start.
        /// </summary>
        public const int SettleFrames = 6;
        public const float SettleLimitSeconds = 3f;

        private int settledFrames;
        private bool settled;
        /// <summary>
        /// True from BeginEntry until EndSiteTravel or CancelEntry. Landing, arrival and loading
        /// watch depend on it.
        /// </summary>
        private bool entering;

        /// <summary>
        /// The CPU time above which TravelFrameEnded counts a travel frame as long.
        /// </summary>
        public const float LongFrameMs = 100f;

        /// <summary>
        /// Per-travel frame timing: whether this director owns PerfMarker timing, the loading step
        /// at the start of the current frame, and GC counts at the last frame and at travel start.
        /// LongTravelFrames is a static count across the whole run.
        /// </summary>
        private bool timingTravel;
        private string frameStep;
        private int frameCollections;
        private PhaseTimer travelPhases;
        public static int LongTravelFrames;
        private int travelCollections;

        /// <summary>
        /// Folder from -travelProfile. When it is empty, travel profiling is off.
        /// </summary>
        private static readonly string TravelProfileFolder = LaunchArguments.Value("-travelProfile");

        /// <summary>
        /// Seconds from -travelProfileAfter to keep recording into play after travel ends. Zero or
        /// unparsable means profiling stops when travel stops.
        /// </summary>
        private static readonly float TravelProfileAfter = float.TryParse(LaunchArguments.Value("-travelProfileAfter"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out float parsedProfileAfter) && parsedProfileAfter > 0
            ? parsedProfileAfter : 0f;

        private int travelProfiles;
        private bool profilingTravel;
        /// <summary>
        /// WorldStops total at the end of the previous travel frame. The difference gives each
        /// frame's own stop time.
        /// </summary>
        private double frameStopsMs;

        public const float StuckSeconds = 20f;
        /// <summary>
        /// WatchLoading compares the step text with WaitingForWorld to decide whether to request
        /// the world again, so the two must stay equal.
        /// </summary>
        public const string WaitingForWorld = "Waiting for the world from the server";
        public const string ReceivingWorld = "Receiving the world from the server";

        /// <summary>
        /// Waited seconds at which the world is requested again during one "waiting" step.
        /// askedAgain indexes this array, so there are at most two requests, at 6 s and at 13 s.
        /// </summary>
        private static readonly float[] AskAgainAfter = { 6f, 13f };
        private int askedAgain;

        /// <summary>
        /// FailureNotice keys for the two kinds of rejected travel start. A new start, ShowSite and
        /// OnDestroy all clear them.
        /// </summary>
        public const string TravelStartFailureKey = "globe-travel";
        public const string TravelStartBusyFailureKey = "globe-travel:busy";

        /// <summary>
        /// CancelFlight ignores cancel requests during this many seconds after a flight starts.
        /// </summary>
        private const float EntryGraceSeconds = 0.5f;
        /// <summary>
        /// A scroll counts as paused after this long with no wheel movement. A wheel that keeps
        /// turning from before an entry cannot cancel the flight.
        /// </summary>
        private const float WheelPauseSeconds = 0.2f;

        /// <summary>
        /// Problem dialog waiting or shown. restoreAfterProblem rebuilds the previous site only
        /// when that dialog closes without a retry.
        /// </summary>
        private OpenProblem openProblem;
        private bool restoreAfterProblem;

        /// <summary>
        /// The feature switches are refreshed every 300 s from Update, and at most every 30 s on
        /// each arrival at a site.
        /// </summary>
        public const float FeaturesSeconds = 300f;
        public const float FeaturesAtSiteGapSeconds = 30f;
        /// <summary>
        /// Intervals between background health probes on the globe, shorter for a local server.
        /// </summary>
        public const float LocalHealthCheckSeconds = 15f;
        public const float RemoteHealthCheckSeconds = 60f;

        /// <summary>
        /// Zero means probing has not started. The first due call only records the time, so the
        /// first probe comes one interval later.
        /// </summary>
        private float serverHealthCheckedAt;
        private bool serverHealthCheckRunning;
        private string lastServerHealthProblem;
        /// <summary>
        /// The server picker opens at most once per director for an unreachable server.
        /// </summary>
        private bool pickerOpenedForUnreachable;
        /// <summary>
        /// Value of bootstrap.ConnectionFailures already handled. LeaveFailedSite reacts only when
        /// the count moves past it.
        /// </summary>
        private int reportedFailures;
        private bool packsStarted;

        /// <summary>
        /// Running SwitchSite coroutine. While it is non-null, PrepareSite, SiteReady and
        /// RestoreSite hold back, and CancelEntry stops it.
        /// </summary>
        private IEnumerator switching;
        /// <summary>
        /// Warm-up and then-and-now enumerators. StepTravel advances them one MoveNext per frame,
        /// and the flags carry the "land" choice on to FinishHandoff.
        /// </summary>
        private IEnumerator warmup;
        private bool warmupLand;
        private IEnumerator photo;
        private bool photoLand;

        /// <summary>
        /// Visit render scale for a lighter load. EndLighterLoad puts it back to 1.
        /// </summary>
        public const float LighterRenderScale = 0.5f;

        public readonly HexCover Cover = new HexCover();
        /// <summary>
        /// Frame on which ShowGlobe ran. A pending globe HUD switch waits for a later frame.
        /// </summary>
        private int shownGlobeFrame = -1;
        /// <summary>
        /// Seconds spent under the cover while settling. Minus one means the count has not started.
        /// </summary>
        private float settleWaited = -1f;
        /// <summary>
        /// Frame times in ms collected while the inward cover is in phase In. WatchReveal logs them
        /// and then clears the list.
        /// </summary>
        private readonly List<float> revealFrames = new();
        private float profileStopAt = -1f;
        /// <summary>
        /// Long frames waiting to be logged. Each entry keeps its frame number, so the render and
        /// GPU timings can be matched a few frames later.
        /// </summary>
        private readonly List<(string label, double ms, int at)> longFrames = new();
        private readonly FrameTiming[] frameTimings = new FrameTiming[16];
        /// <summary>
        /// Stall detector for loading steps. Its limit comes from the launch settings.
        /// </summary>
        private readonly LoadWatchdog watchdog = new LoadWatchdog(LoadWatchdog.LaunchStuckSeconds());
        private float entryStartedAt = float.NegativeInfinity;
        private float lastScrollAt = float.NegativeInfinity;
        /// <summary>
        /// Starts true so the scroll rule does not block anything until Enter sets it.
        /// </summary>
        private bool wheelPausedSinceEntry = true;
        private float featuresAskedAt = float.NegativeInfinity;

        ITravelCover ITravel.Cover => Cover;

        /// <summary>
        /// Outside the globe, every mode, including travel, reports as Site.
        /// </summary>
        TravelMode ITravel.Current => Current == Mode.Globe ? TravelMode.Globe : TravelMode.Site;

        /// <summary>
        /// False when the globe data is missing or the id is not in the playable list.
        /// </summary>
        public bool IsPlayable(string siteId)
        {
            var target = Globe?.Data?.PlayableById(siteId);
            return target is {playable: true};
        }

        public GlobeView Globe { get; private set; }
        public GlobeController GlobeInput { get; private set; }
        public GlobeHud Interface { get; private set; }

        public ShortcutMap Shortcuts { get; private set; }

        /// <summary>
        /// Globe controller shortcuts go in first, then HUD ones. Attach calls ReportConflicts on
        /// the result.
        /// </summary>
        public static ShortcutMap BuildShortcuts(GlobeController input, GlobeHud hud)
        {
            var map = new ShortcutMap();
            GlobeController.AddShortcuts(map, input);
            GlobeHud.AddShortcuts(map, hud);
            return map;
        }

        public string SiteProject { get; private set; }
        public bool Traveling => travel != Travel.None;
        public bool WarmingUp => travel == Travel.Warmup;
        public bool TakingPhoto => travel == Travel.Photo;
        /// <summary>
        /// Name of the travel state, for reports and the busy notice.
        /// </summary>
        public string TravelPhase => travel.ToString();
        public bool SwitchingSite => switching != null;

        public ArrivalCamera Arrival => arrival;

        public event Action<string> Toast;

        public Torlavex.UI.Hud SiteInterface => bootstrap.Interface;
        public SiteData SiteData => bootstrap.Site;

        public string IntroId(string siteId) => ArrivalCamera.IntroId(bootstrap, siteId);

        /// <summary>
        /// The order matters. The globe view comes before the controller that steers it, the HUD
        /// needs the director, and the shortcuts need both. The delegates read director fields only
        /// when called, so later state changes are seen. Current is set before ShowGlobe or
        /// ShowSite so they start from the right mode. CheckServerAsync starts without being
        /// awaited and runs for the component's lifetime.
        /// </summary>
        public static GameDirector Attach(SiteBootstrap bootstrap, Camera camera, bool startOnGlobe)
        {
            GameDirector director = bootstrap.gameObject.AddComponent<GameDirector>();
            director.bootstrap = bootstrap;
            director.viewCamera = camera;
            director.SiteProject = bootstrap.siteId;
            Transform root = new GameObject("Planetary view").transform;
            director.Globe = GlobeView.Create(root, bootstrap.ghostMaterial);
            director.Globe.Data.ShowTutorialSites(TutorialGate.Open, null);
            // Static events. OnDestroy unsubscribes both.
            ServerFeatures.Changed += director.FeaturesChanged;
            TutorialProgress.Changed += director.TutorialSitesChanged;
            director.GlobeInput = bootstrap.gameObject.AddComponent<GlobeController>();
            director.GlobeInput.Initialize(director.Globe, camera);
            director.Globe.ViewportHeight = () => director.GlobeInput.ViewportHeight;
            director.Interface = GlobeHud.Attach(director);
            director.Shortcuts = BuildShortcuts(director.GlobeInput, director.Interface);
            director.Shortcuts.ReportConflicts();
            director.GlobeInput.InterfaceScale = () => FixedCanvas.LayoutScale(director.Interface.Panel);
            // Pointer and wheel input pass different flags to PointerOverInterface. Any cover
            // amount above zero, an open dialog or a pointer outside the canvas blocks globe
            // input.
            director.GlobeInput.PointerBlocked = () => director.Interface.PointerOverInterface(false) || director.Interface.DialogOpen
                || director.Cover.Amount > 0f || !FixedCanvas.MouseInside;
            director.GlobeInput.WheelBlocked = () => director.Interface.PointerOverInterface(true) || director.Interface.DialogOpen
                || director.Cover.Amount > 0f || !FixedCanvas.MouseInside;
            director.GlobeInput.KeysBlocked = () => director.Interface.DialogOpen;
            director.GlobeInput.FreeArea = () => director.Interface.TouchFreeArea();
            director.GlobeInput.ScreenPointBlocked = screen => director.Interface.PointerOverInterfaceAt(screen, true)
                || director.Interface.DialogOpen || director.Cover.Amount > 0f;
            // Flight and the outward phases count as active travel for the controller. Geographic
            // does not, so the wheel approach stays in the player's hands.
            director.GlobeInput.TravelActive = () => director.travel is Travel.Flight or Travel.GlobeOut or Travel.LocalOut or Travel.FadeOut;
            director.GlobeInput.Traveling = () => director.Traveling;
            director.GlobeInput.CancelTravel = director.CancelFlight;
            director.GlobeInput.Clicked += director.Interface.PickParcel;
            director.GlobeInput.LocationChanged += (_, name) => director.bootstrap.Interface?.SetLocation(name);
            director.Current = startOnGlobe ? Mode.Globe : Mode.Site;
            // Reports get "travel", "planet" or "site" together with the current project id.
            PerfReport.Where = ErrorReport.Where = () =>
                (director.Traveling ? "travel" : director.Current == Mode.Globe ? "planet" : "site", director.SiteProject);
            PerfReport.ShownWorldTraining = () => SkillsAccess.TrainingOf(director.bootstrap.View?.World);
            director.CheckServerAsync();
            director.WireSiteInterface();
            director.GlobeInput.Zoomed += director.WheelZoomed;
            // Turns the globe so the default project's centre faces forward. A missing default
            // project leaves the orientation as created.
            GlobeData.LatLon center = director.Globe.Data.ProjectById(director.Globe.Data.defaultProject)?.center;
            if (center != null)
                director.Globe.Orientation = GlobeMath.FromUnitVectors(GlobeMath.LatLonToSphere(center.lat, center.lon, 1d).normalized, Vector3.forward);
            director.GlobeInput.StartView();
            if (startOnGlobe)
                director.ShowGlobe();
            else
                director.ShowSite();
            return director;
        }

        /// <summary>
        /// Unity's overloaded null check is true once this component is destroyed, so a late static
        /// event does nothing. The project list refreshes only when ShowTutorialSites reports a
        /// change. When a new player's welcome is wanted, the "backyard" tutorial site is
        /// prefetched.
        /// </summary>
        private void FeaturesChanged()
        {
            if (this == null) return;
            if (Globe.Data.ShowTutorialSites(TutorialGate.Open, null))
                Interface.RefreshProjects();
            Interface.RefreshTutorials();
            if (TutorialWelcome.Wanted)
                PackPrefetch.Likely(TutorialCatalog.Find("backyard")?.SiteId, "a new player's tutorial");
        }

        private void TutorialSitesChanged()
        {
            if (this == null) return;
            if (Globe.Data.ShowTutorialSites(TutorialGate.Open, null))
                Interface.RefreshProjects();
        }

        /// <summary>
        /// Unhooks the static events so they keep no reference to a destroyed director, and drops
        /// any travel-start notices.
        /// </summary>
        private void OnDestroy()
        {
            ServerFeatures.Changed -= FeaturesChanged;
            TutorialProgress.Changed -= TutorialSitesChanged;
            FailureNotice.Clear(TravelStartFailureKey);
            FailureNotice.Clear(TravelStartBusyFailureKey);
        }

        #region views

        /// <summary>
        /// Hides the site world and camera controller, enables globe input and globe rendering, and
        /// turns the site HUD into planetary mode. It then prefetches packs and tiles for every
        /// playable project.
        /// </summary>
        private void ShowGlobe()
        {
            Current = Mode.Globe;
            TutorialResume.Shown(null);
            Surfaces.SetView(SurfaceScope.Planet);
            // Recorded so the HUD switch in Update waits until at least the next frame.
            shownGlobeFrame = Time.frameCount;
            using (PerfMarkers.Load("GlobeVisible").Auto())
                Globe.SetVisible(true);
            using (PerfMarkers.Load("HideSite").Auto())
            {
                if (bootstrap.WorldRoot != null)
                    bootstrap.WorldRoot.gameObject.SetActive(false);
            }
            if (bootstrap.CameraController != null)
                bootstrap.CameraController.enabled = false;
            GlobeInput.enabled = true;
            using (PerfMarkers.Load("GlobeRendering").Auto())
                GlobeRendering();
            using (PerfMarkers.Load("SiteModeOff").Auto())
                bootstrap.Interface?.SetSiteMode(false, "Planetary view");
            using (PerfMarkers.Load("CancelHistory").Auto())
                bootstrap.Interface?.CancelProjectHistory();
            globeInterfacePending = true;
            // During the return, ShowGlobe runs from FadeOut. In that case the globe HUD switch is
            // left to Update.
            if (!Traveling)
                SwitchToGlobeInterface();
            PackPrefetch.OnGlobe(Globe.Data.projects.Where(p => p.playable).Select(p => p.id));
            TilePrefetch.OnGlobe(Globe.Data.projects.Where(p => p.playable).Select(p => p.id));
            LoadProfile.GlobeShown();
        }

        /// <summary>
        /// The flag is cleared before the mode check, so a switch left pending by a later ShowSite
        /// never flips the HUD back to the globe.
        /// </summary>
        private void SwitchToGlobeInterface()
        {
            if (!globeInterfacePending) return;
            globeInterfacePending = false;
            if (Current != Mode.Globe) return;
            using (PerfMarkers.Load("GlobeInterface").Auto())
                Interface.SetMode(Mode.Globe);
        }

        /// <summary>
        /// Fog is turned off but remembered, the sky and day curve are zeroed, and the camera
        /// clears to a solid colour. That colour goes through ToneMapping.Untonemapped with the
        /// same exposure value as the shader global.
        /// </summary>
        private void GlobeRendering()
        {
            fogWasOn |= RenderSettings.fog;
            RenderSettings.fog = false;
            SiteLighting.SetSkyActive(false);
            Shader.SetGlobalFloat("_TorlavexExposure", 1.08f);
            ToneMapping.Day = Vector3.zero;
            Shader.SetGlobalVector("_TorlavexDayCurve", Vector4.zero);
            viewCamera.clearFlags = CameraClearFlags.SolidColor;
            viewCamera.backgroundColor = ToneMapping.Untonemapped(new Color32(6, 18, 15, 255), 1.08f);
        }

        /// <summary>
        /// Reverse of ShowGlobe. It also cancels a pending globe HUD switch, restores fog, gives
        /// the camera back from the globe and reapplies the site lighting and camera setup.
        /// </summary>
        private void ShowSite()
        {
            Current = Mode.Site;
            TutorialResume.Shown(SiteProject);
            // Each arrival asks for features again if 30 s have passed, more often than the 300 s
            // check in Update.
            AskFeaturesIfDue(FeaturesAtSiteGapSeconds);
            Surfaces.SetView(SurfaceScope.Site);
            globeInterfacePending = false;
            using (PerfMarkers.Load("GlobeHidden").Auto())
                Globe.SetVisible(false);
            GlobeInput.enabled = false;
            using (PerfMarkers.Load("ShowSite").Auto())
            {
                if (bootstrap.WorldRoot != null)
                    bootstrap.WorldRoot.gameObject.SetActive(true);
            }
            if (bootstrap.CameraController != null)
                bootstrap.CameraController.enabled = true;
            // Fog comes back on if it was on when any globe view turned it off.
            RenderSettings.fog = fogWasOn || RenderSettings.fog;
            Globe.ReleaseCamera(viewCamera);
            SiteBootstrap.ConfigureCamera(viewCamera);
            bootstrap.Lighting?.Apply();
            bootstrap.Interface?.SetSiteMode(true, SiteName(SiteProject));
            bootstrap.Interface?.StartProjectHistory();
            ClearTravelStartNotice();
            Interface.SetMode(Mode.Site);
        }

        /// <summary>
        /// Looks in the travel table. A null project is looked up as an empty key. Unknown ids fall
        /// back to the loaded site's name, which can be null.
        /// </summary>
        private string SiteName(string project)
        {
            if (!Globe.Data.travel.TryGetValue(project ?? "", out GlobeData.Travel place))
                return bootstrap.Site?.name;
            return place.name;
        }

        /// <summary>
        /// Prefers the playable project's name, then the travel table, otherwise null. The cover
        /// then shows no name.
        /// </summary>
        private string ListName(string project)
        {
            string name = Globe.Data.PlayableById(project)?.name;
            if (name == null)
            {
                if (!Globe.Data.travel.TryGetValue(project ?? "", out GlobeData.Travel place))
                    return null;
                name = place.name;
            }
            return name;
        }

        /// <summary>
        /// Called from Attach and at the end of SwitchSite. The brand button zooms out one level on
        /// the globe and leaves the site otherwise.
        /// </summary>
        private void WireSiteInterface()
        {
            Torlavex.UI.Hud hud = bootstrap.Interface;
            if (hud == null) return;
            hud.BrandClicked += () =>
            {
                if (Current == Mode.Globe)
                    ZoomOutLevel();
                else
                    ReturnToGlobe();
            };
            hud.BrandLabel = () => Current == Mode.Site ? "Zoom out to project overview" : GlobeInput.BrandLabel();
            hud.SetSiteMode(Current == Mode.Site, Current == Mode.Site ? SiteName(SiteProject) : "Planetary view");
        }

        #endregion

        /// <summary>
        /// Order each frame: timing, feature and health checks, and the profile stop run first.
        /// Then the deferred HUD switch, scroll tracking, wheel entry and one travel step run.
        /// Failure handling and the loading watchdog follow, and the cover is advanced last, using
        /// the readiness the steps just produced.
        /// </summary>
        private void Update()
        {
            WatchTravelFrames();
            AskFeaturesIfDue(FeaturesSeconds);
            CheckServerHealthIfDue();
            if (profileStopAt > 0f && Time.realtimeSinceStartup >= profileStopAt)
                StopTravelProfile();
            using (PerfMarkers.Director.Auto())
            {
                if (globeInterfacePending && shownGlobeFrame != Time.frameCount)
                    SwitchToGlobeInterface();
                // Caps the step at 50 ms, so a 200 ms hitch moves the animations on by only 50 ms.
                float delta = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                TrackScroll();
                if (Current == Mode.Globe)
                    UpdateWheelEntry();
                using (PerfMarkers.Load("DirectorTravel").Auto())
                    StepTravel(delta);
                if (Traveling || Cover.Active)
                    PowerBudget.NoteActivity();
                LeaveFailedSite();
                using (PerfMarkers.Load("DirectorWatch").Auto())
                    WatchLoading();
                // The globe is hidden behind a full inward cover, because the site is built under
                // it.
                if (Globe != null)
                    Globe.Hidden = coverInward && Cover.Covered;
                using (PerfMarkers.Load("GlobeApply").Auto())
                {
                    if (Current == Mode.Globe)
                        Globe.Apply(viewCamera, delta);
                }

                // On a return the view is always ready. On entry the site must be ready, not in
                // warm-up or photo, with decor awake and NearFetch not holding the cover.
                bool ready = !coverInward || SiteReady() && travel != Travel.Warmup && travel != Travel.Photo
                    && bootstrap.View?.DecorAsleep != true && !NearFetch.CoverHolds();
                // The settle count runs only while the entry is ready and fully covered. Otherwise
                // RevealSettled resets and returns true.
                ready = ready && RevealSettled(ready && coverInward && Cover.Covered);

                // While an entry is fully covered, the loading line is built from the bootstrap's
                // state. A null status leaves the previous line in place.
                if (coverInward && Cover.Covered && travel != Travel.None)
                {
                    // The site counts as built only when no switch is running, the bootstrap is
                    // not building, and the loaded site is the target.
                    bool siteBuilt = switching == null && !bootstrap.Building && bootstrap.siteId == targetProject;
                    bool worldShown = siteBuilt && travel != Travel.Warmup && bootstrap.View?.World != null
                        && bootstrap.View?.ShowingWorld != true && !RockRenderer.InitialPlacementPending;
                    bool packsWait = worldShown && PackTravel.WaitsForWorld(targetProject);
                    string packsLine = worldShown && !packsWait ? PackTravel.CoverLine(targetProject) : null;
                    var status = TravelCoverStatus(travel == Travel.Warmup, siteBuilt, bootstrap.View?.World == null,
                        bootstrap.PreparingWorld, bootstrap.Session?.Client.ReceivingBytes ?? 0, bootstrap.Session?.CatchUp,
                        bootstrap.View?.ShowingWorld ?? false, bootstrap.View?.ShowingPercent ?? 0,
                        RockRenderer.InitialPlacementPending, packsWait, packsLine,
                        packsWait || packsLine != null ? PackTravel.ReceivedFor(targetProject) : 0L,
                        bootstrap.View?.DecorAsleep ?? false, NearFetch.Holding);
                    if (status is { } shown)
                        LoadingStatus.Set(shown.Line, shown.Work);
                }
                else if (LoadingStatus.Step != null
                         && CoverLineEnds(coverInward, Cover.State, travel == Travel.Landing || travel == Travel.Arrival))
                {
                    // Clears the line once travel has reached landing or arrival and the cover is
                    // in phase In or gone.
                    LoadingStatus.Clear();
                }

                // Tells the cover the camera is zooming. For a flight this holds only in the
                // approach, below 1.6 times the intro's flight distance or 6500 m. Globe distance
                // minus one is converted to meters, so a distance of 1.001 gives about 6371 m,
                // which counts as zooming without an intro.
                bool zooming = travel switch
                {
                    Travel.Flight => flight?.Phase == "approach"
                        && (Globe.Distance - 1f) * 6.371e6 < (intro != null ? intro.FlightMeters * 1.6 : 6500d),
                    Travel.Geographic => true,
                    Travel.FadeOut => true,
                    _ => false,
                };
                // True while the cover is active over the travel's destination view: the site on
                // entry, the globe on return.
                bool covering = Cover.Active && (coverInward ? Current == Mode.Site : Current == Mode.Globe);
                using (PerfMarkers.Load("DirectorCover").Auto())
                {
                    Cover.Advance(delta, zooming, ready, covering, FixedCanvas.LayoutScale(Interface.Panel));
                    // A full inward cover over a site that is not ready shows the loading bar and
                    // the project name on the globe HUD.
                    bool loadingProject = Cover.Covered && coverInward && !ready;
                    Interface.SetCover(Cover.Amount > 0f, loadingProject, TravelShare(loadingProject),
                        loadingProject ? ListName(targetProject) : null);
                }
                WatchReveal();
            }
        }

        public LoadingProgress TravelProgress { get; private set; }

        /// <summary>
        /// Returns the bar share, or null to hide it. Leaving the inward cover drops
        /// TravelProgress, so the next entry starts a fresh bar. While loading, it ticks with the
        /// step, the warm-up share (only during Warmup) and the pack byte counts. Once ready, it
        /// completes and ticks again so the bar reaches the end before the cover withdraws.
        /// </summary>
        private float? TravelShare(bool loadingProject)
        {
            if (!coverInward || !Cover.Active)
            {
                TravelProgress = null;
                return null;
            }
            if (loadingProject)
            {
                TravelProgress ??= new LoadingProgress(LoadingProgress.Plan.Travel);
                var (installed, uninstalled) = PackTravel.Bytes(targetProject);
                TravelProgress.Tick(Time.unscaledDeltaTime, LoadingStatus.Step,
                    travel == Travel.Warmup ? SiteWarmup.Share : null,
                    installed, uninstalled);
            }
            else if (TravelProgress != null)
            {
                TravelProgress.Complete();
                TravelProgress.Tick(Time.unscaledDeltaTime, null, null, 0, 0); // the bar finishes before it withdraws
            }
            return TravelProgress?.Shown;
        }

        /// <summary>
        /// Example with RevealSettleMs at 40: frames of 35, 38 and 50 ms give counts of 1, 2 and 0.
        /// Six frames in a row within 40 ms, or 3 s waited, settle it. The first covered-and-ready
        /// call only starts the count and returns false. Calls that are not ready reset the state
        /// and return true, which changes nothing because the caller's ready value is already
        /// false.
        /// </summary>
        private bool RevealSettled(bool readyUnderCover)
        {
            if (RevealSettleMs <= 0f) return true;
            if (!readyUnderCover)
            {
                settledFrames = 0;
                settleWaited = -1f;
                settled = false;
                return true;
            }
            if (settled) return true;
            if (settleWaited < 0f)
            {
                settleWaited = 0f;
                settledFrames = 0;
                return false;
            }
            settleWaited += Time.unscaledDeltaTime;
            settledFrames = Time.unscaledDeltaTime * 1000f <= RevealSettleMs ? settledFrames + 1 : 0;
            if (settledFrames < SettleFrames && settleWaited < SettleLimitSeconds) return false;
            settled = true;
            Debug.Log($"Travel reveal: the frames settled after {settleWaited:0.00} s under the cover ({settledFrames} frames of at most {RevealSettleMs:0} ms).");
            return true;
        }

        /// <summary>
        /// When the cover leaves phase In, the collected frames are logged as a count, total
        /// seconds, fps, median, longest and every value. The median takes the upper middle for
        /// even counts. The Max guard keeps the fps figure finite.
        /// </summary>
        private void WatchReveal()
        {
            if (Cover.State == HexCover.Phase.In && coverInward)
            {
                revealFrames.Add(Time.unscaledDeltaTime * 1000f);
                return;
            }
            if (revealFrames.Count == 0) return;
            float seconds = revealFrames.Sum() / 1000f;
            List<float> sorted = revealFrames.OrderBy(ms => ms).ToList();
            Debug.Log(FormattableString.Invariant(
                $"Travel reveal: {revealFrames.Count} frames in {seconds:0.00} s ({revealFrames.Count / Mathf.Max(seconds, 0.001f):0} fps); median {sorted[sorted.Count / 2]:0} ms, longest {sorted[sorted.Count - 1]:0} ms; ms {string.Join(" ", revealFrames.Select(ms => ms.ToString("0", CultureInfo.InvariantCulture)))}."));
            revealFrames.Clear();
        }

        /// <summary>
        /// Timing starts on the first frame of any travel, unless PerfMarker timing is already in
        /// use elsewhere. When travel ends, only the owning director flushes every long frame, logs
        /// the GC and stop totals, stops the stop watcher and ends or hands over the profile.
        /// </summary>
        private void WatchTravelFrames()
        {
            if (travel == Travel.None)
            {
                if (timingTravel)
                {
                    PerfMarker.Timing = false;
                    timingTravel = false;
                    LogLongFrames(true);
                    Debug.Log($"Travel garbage collection: {System.GC.CollectionCount(0) - travelCollections} collections, heap {System.GC.GetTotalMemory(false) >> 20} MB at the end.");
                    travelPhases?.Uninstall();
                    travelPhases = null;
                    Debug.Log($"Travel stops: managed threads stood still {WorldStops.TotalMs:0} ms in all (garbage collections, WorldStops).");
                    WorldStops.Stop();
                    StopTravelProfile();
                }
                frameStep = null;
                return;
            }
            if (timingTravel || PerfMarker.Timing) return;
            PerfMarker.Timing = timingTravel = true;
            PerfMarker.EndFrame();
            frameStep = LoadingStatus.Step;
            frameCollections = travelCollections = System.GC.CollectionCount(0);
            WorldStops.Start();
            frameStopsMs = WorldStops.TotalMs;
            // From here TravelFrameEnded runs at the end of every frame until travel ends.
            travelPhases = PhaseTimer.Install(false, TravelFrameEnded);
            StartTravelProfile();
        }

        /// <summary>
        /// Writes numbered binary profiler logs into the -travelProfile folder, one file per
        /// travel. Only development builds record anything. -allocationCallstacks adds allocation
        /// stacks.
        /// </summary>
        private void StartTravelProfile()
        {
            if (string.IsNullOrEmpty(TravelProfileFolder)) return;
            if (!Debug.isDebugBuild)
                {Debug.LogWarning("-travelProfile needs a development player (unity/tools/gb.sh build-bench, GB_PLAYER=dev); nothing is recorded."); return;}
            Directory.CreateDirectory(TravelProfileFolder);
            Profiler.logFile = Path.Combine(TravelProfileFolder, $"travel-{++travelProfiles}");
            Profiler.enableBinaryLog = true;
            Profiler.enableAllocationCallstacks = LaunchArguments.Has("-allocationCallstacks");
            Profiler.enabled = true;
            profilingTravel = true;
        }

        /// <summary>
        /// With TravelProfileAfter set, the first call switches the log to a play file and
        /// schedules the real stop. Update calls again once realtime passes profileStopAt. With a
        /// 10 s setting, the first 10 s of play after landing get their own file.
        /// </summary>
        private void StopTravelProfile()
        {
            if (!profilingTravel) return;
            if (TravelProfileAfter > 0 && profileStopAt < 0)
            {
                profileStopAt = Time.realtimeSinceStartup + TravelProfileAfter;
                Debug.Log($"Travel profile: recorded {Profiler.logFile}; the next {TravelProfileAfter:0} s go to play-{travelProfiles}.");
                Profiler.logFile = Path.Combine(TravelProfileFolder, $"play-{travelProfiles}");
                return;
            }
            profileStopAt = -1f;
            Profiler.enabled = false;
            Profiler.enableBinaryLog = false;
            Debug.Log("Travel profile: recorded " + Profiler.logFile + ".");
            Profiler.logFile = "";
            profilingTravel = false;
        }

        /// <summary>
        /// A frame above 100 ms of CPU time is counted and queued. The label holds the step that
        /// was showing when the frame began, the GC collections and the world-stop ms since the
        /// previous frame, the heap size and the slowest markers and phases. Queued entries from
        /// earlier frames are then logged.
        /// </summary>
        private void TravelFrameEnded(PhaseTimer timer)
        {
            PerfMarker.EndFrame();
            FrameTimingManager.CaptureFrameTimings();
            double cpuMs = timer.LastFrameMs;
            int collections = System.GC.CollectionCount(0);
            double stopped = WorldStops.TotalMs, stoppedNow = stopped - frameStopsMs;
            frameStopsMs = stopped;
            if (cpuMs > LongFrameMs)
            {
                LongTravelFrames++;
                longFrames.Add(($"Long travel frame: {cpuMs:0} ms, step \"{frameStep ?? "none"}\", travel {travel}, " +
                        $"{collections - frameCollections} collections (stopped {stoppedNow:0} ms), " +
                        $"heap {System.GC.GetTotalMemory(false) / (1024 * 1024)} MB ({PerfMarker.Slowest(10)}; {timer.SlowestOfLastFrame(3)}",
                    cpuMs, Time.frameCount));
            }
            LogLongFrames(false);
            frameCollections = collections;
            frameStep = LoadingStatus.Step;
        }

        /// <summary>
        /// Entries wait 4 frames, or are all flushed at the end of travel, so FrameTimingManager
        /// has their timings. The closest of the latest 16 CPU frame times is matched only if it is
        /// within 25%. A 120 ms entry matched to 130 ms has an error of 10, below 30, so render
        /// thread and GPU times are added. RemoveAt(i--) keeps the loop on the next entry.
        /// </summary>
        private void LogLongFrames(bool all)
        {
            for (int i = 0; i < longFrames.Count; i++)
            {
                var (label, cpuMs, at) = longFrames[i];
                if (!all && Time.frameCount - at < 4) continue;
                uint count = FrameTimingManager.GetLatestTimings((uint)frameTimings.Length, frameTimings);
                int best = -1;
                double bestError = double.MaxValue;
                for (int f = 0; f < count; f++)
                {
                    double error = Math.Abs(frameTimings[f].cpuFrameTime - cpuMs);
                    if (error < bestError) { bestError = error; best = f; }
                }
                string timing = best >= 0 && bestError < cpuMs * 0.25
                    ? $"; render thread {frameTimings[best].cpuRenderThreadFrameTime:0} ms, GPU {frameTimings[best].gpuFrameTime:0} ms" : "";
                Debug.Log($"{label}{timing}).");
                longFrames.RemoveAt(i--);
            }
        }

        /// <summary>
        /// At 65536 bytes or more, the line shows megabytes with one decimal, so 3145728 bytes
        /// reads "3.0 MB". Below that it shows the catch-up line, or the plain waiting line when
        /// there is none.
        /// </summary>
        public static string WorldWaitLine(ulong receivingBytes, CatchUpProgress catchUp = null)
        {
            if (receivingBytes >= 65536)
                return ReceivingWorld + " · " + (receivingBytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            return catchUp?.Line ?? WaitingForWorld;
        }

        /// <summary>
        /// Runs only while an entry is under the inward cover with a loading step. Otherwise the
        /// watchdog and the request count reset, so a new entry starts from zero.
        /// </summary>
        private void WatchLoading()
        {
            if (!entering || !coverInward || travel == Travel.None || LoadingStatus.Step == null)
            {
                watchdog.Reset();
                askedAgain = 0;
                return;
            }
            string step = LoadingStatus.Step;
            // A new step gets its own two requests for the world.
            if (step != watchdog.Step)
                askedAgain = 0;
            // Tick returns true once the step has stalled past the limit. Before that, a step
            // still waiting for the world requests it again at the thresholds in AskAgainAfter.
            if (!watchdog.Tick(step, Time.unscaledDeltaTime, LoadingStatus.Progress, LoadingStatus.Work))
            {
                if (step == WaitingForWorld && askedAgain < AskAgainAfter.Length && watchdog.Waited >= AskAgainAfter[askedAgain])
                {
                    askedAgain++;
                    AskForWorldAgain();
                }
                return;
            }
            // A stall is classified by the session's last error. An unreachable authority error
            // becomes Unreachable. An unknown problem with status 500 or above becomes
            // ServerError. Anything else becomes Stalled, with the error text added when there is
            // one.
            string stopped = $"Loading stopped at the step \"{step}\" for {watchdog.Limit:0} seconds.";
            Exception error = bootstrap.Session?.LastError;
            if (error is AuthorityException unreachable && unreachable.Problem == SiteProblem.Unreachable)
            {
                FailEntry(SiteProblem.Unreachable, stopped + " " + error.Message);
                return;
            }
            if (error is AuthorityException failed && failed.Problem == SiteProblem.Unknown && failed.Status >= 500)
            {
                FailEntry(SiteProblem.ServerError, stopped + " The world server's error: " + error.Message);
                return;
            }
            FailEntry(SiteProblem.Stalled, error != null ? stopped + " Last server error: " + error.Message : stopped);
        }

        /// <summary>
        /// True once the cover is in phase In or gone during landing or arrival. Update then clears
        /// the loading line.
        /// </summary>
        public static bool CoverLineEnds(bool coverInward, HexCover.Phase cover, bool landingOrArrival)
        {
            return coverInward && landingOrArrival && (cover == HexCover.Phase.In || cover == HexCover.Phase.None);
        }

        /// <summary>
        /// The first matching case wins: warm-up, then the built-site steps, then NearFetch
        /// holding, then null. The percent drops to tens, so 47 shows "(40 %)". Pack lines carry
        /// the received bytes as work. Null tells the caller to keep its current line.
        /// </summary>
        public static (string Line, long? Work)? TravelCoverStatus(bool warmup, bool siteBuilt, bool worldMissing, bool preparingWorld,
            ulong receivingBytes, CatchUpProgress catchUp, bool showingWorld, int showingPercent, bool rocksPending,
            bool packsWaitForWorld, string packsCoverLine, long packsReceived, bool decorAsleep, bool nearHolding)
        {
            if (warmup)
                return ("Preparing the graphics", null);
            if (siteBuilt)
            {
                if (worldMissing)
                    return (preparingWorld ? "Showing the world" : WorldWaitLine(receivingBytes, catchUp), null);
                if (showingWorld)
                    return ($"Showing the world ({showingPercent / 10 * 10} %)", null);
                if (rocksPending)
                    return ("Making room for the plants", null);
                if (packsWaitForWorld)
                    return (WorldWaitLine(receivingBytes, catchUp), packsReceived);
                if (packsCoverLine != null)
                    return (packsCoverLine, packsReceived);
                if (decorAsleep)
                    return ("Showing the world (99 %)", null);
            }
            if (nearHolding)
                return ("Downloading the trees and plants", null);
            return null;
        }

        /// <summary>
        /// Logs the session's state (reply age, whether the last reply had a world, the last error)
        /// before asking the session for the whole world again. Without a session it only logs.
        /// </summary>
        private void AskForWorldAgain()
        {
            WorldSession session = bootstrap.Session;
            string reply = session == null || session.LastReplyAt < 0f
                ? "no reply yet"
                : $"last reply {Time.realtimeSinceStartup - session.LastReplyAt:0.0} s ago, {(session.LastReplyHadWorld ? "with" : "without")} a world";
            Debug.LogWarning($"Load: no world for {targetProject} after {watchdog.Waited:0} s of waiting; session {(session == null ? "none" : session.Connected ? "connected" : "not connected")}, "
                + reply + ", last error: " + (session?.LastError?.Message ?? "none") + ". Asking for the whole world again.");
            session?.AskForWorldAgain();
        }

        /// <summary>
        /// Ready means the target is the loaded site, no switch or build is running, and the world
        /// exists and has finished showing. Rocks must be placed, animals laid, restoration blur
        /// and field redraw finished, and pack detail no longer waiting. Missing animals count as
        /// laid.
        /// </summary>
        private bool SiteReady()
        {
            if (bootstrap.siteId != targetProject || switching != null || bootstrap.Building) return false;
            if (bootstrap.View?.World == null || bootstrap.PreparingWorld || bootstrap.View.ShowingWorld
                || RockRenderer.InitialPlacementPending) return false;
            if (!(bootstrap.Animals?.DayLaid ?? true)) return false;
            if (bootstrap.View.Cells?.Restoration?.Blurring == true || bootstrap.FieldRedrawing) return false;
            return !PackTravel.DetailWaits(targetProject);
        }

        /// <summary>
        /// Markers fade out as the blend grows, during the wheel approach and once a flight's blend
        /// has begun.
        /// </summary>
        public float MarkerOpacity =>
            travel == Travel.Geographic || travel == Travel.Flight && blendStarted ? 1f - blendWeight : 1f;

        #region travel start

        /// <summary>
        /// Uses the given project's name first. Then it looks in the file projects when a project
        /// list is loaded, or in the tutorial projects otherwise, and then in the travel table. The
        /// fallback is "that project". Names are trimmed.
        /// </summary>
        public static string TravelProjectDisplayName(GlobeData data, string projectId, GlobeData.Project project = null)
        {
            if (!string.IsNullOrWhiteSpace(project?.name))
                return project.name.Trim();
            if (data != null && !string.IsNullOrWhiteSpace(projectId))
            {
                GlobeData.Project found = data.projects != null
                    ? data.FileProjectById(projectId)
                    : data.tutorialProjects?.Find(p => p.id == projectId);
                if (!string.IsNullOrWhiteSpace(found?.name))
                    return found.name.Trim();
                if (data.travel != null && data.travel.TryGetValue(projectId, out GlobeData.Travel place)
                    && !string.IsNullOrWhiteSpace(place?.name))
                    return place.name.Trim();
            }
            return "that project";
        }

        /// <summary>
        /// Blank names read as "that project".
        /// </summary>
        public static string TravelRejectedMessage(TravelRejectReason reason, string projectName)
        {
            string name = string.IsNullOrWhiteSpace(projectName) ? "that project" : projectName.Trim();
            switch (reason)
            {
                case TravelRejectReason.NoPlayableProject:
                    return "Couldn't open " + name + " because it isn't available right now. Pick another project.";
                case TravelRejectReason.PlanetaryViewBusy:
                    return "Couldn't open " + name + " yet because another travel is still running. Try again in a moment.";
                default:
                    return "Couldn't open " + name + " right now. Try again in a moment.";
            }
        }

        /// <summary>
        /// An unavailable project and a busy view report under different keys with different
        /// details. The busy detail names the phase given, or else the current travel state. Both
        /// show a 4 s notice.
        /// </summary>
        public void ReportTravelRejected(TravelRejectReason reason, string projectId, GlobeData.Project project = null, string busyPhase = null)
        {
            string id = string.IsNullOrWhiteSpace(projectId) ? "(empty)" : projectId.Trim();
            string name = TravelProjectDisplayName(Globe?.Data, projectId, project);
            string message = TravelRejectedMessage(reason, name);
            if (reason == TravelRejectReason.NoPlayableProject)
            {
                string detail = project == null
                    ? "project=" + id + "; no playable project on planetary view"
                    : "project=" + id + "; playable=false";
                FailureNotice.ReportPlayerAffecting(TravelStartFailureKey, message, detail);
                Interface?.ShowTravelNotice(message, 4f);
                return;
            }
            string phase = string.IsNullOrWhiteSpace(busyPhase) ? travel.ToString() : busyPhase.Trim();
            FailureNotice.ReportPlayerAffecting(TravelStartBusyFailureKey, message, "project=" + id + "; planetary view busy (" + phase + ")");
            Interface?.ShowTravelNotice(message, 4f);
        }

        public void ClearTravelStartNotice()
        {
            FailureNotice.Clear(TravelStartFailureKey);
            FailureNotice.Clear(TravelStartBusyFailureKey);
            Interface?.ClearTravelNotice();
        }

        /// <summary>
        /// Accepted only on the globe. When no project list is loaded, the lookup falls back to
        /// tutorial projects. Asking again for the project already being entered is ignored, except
        /// during the wheel approach, which is replaced. A globe-out is handed back and any entry
        /// is cancelled first. If travel is still set after that, the start is rejected as busy.
        /// </summary>
        public bool TryAcceptTravelStart(string projectId, out GlobeData.Project project)
        {
            project = null;
            if (Current != Mode.Globe) return false;
            StartupTimeline.Mark("travel to " + projectId + " starts");
            GlobeData data = Globe?.Data;
            project = data?.projects != null
                ? data.PlayableById(projectId)
                : data?.tutorialProjects?.Find(p => p.id == projectId);
            if (project == null || !project.playable)
            {
                ReportTravelRejected(TravelRejectReason.NoPlayableProject, projectId, project);
                return false;
            }
            if (entering && targetProject == projectId && travel != Travel.Geographic)
            {
                Debug.Log("Travel to " + projectId + ": that travel runs already.");
                return false;
            }
            if (travel == Travel.GlobeOut)
                HandGlobeBack();
            CancelEntry();
            if (travel != Travel.None)
            {
                ReportTravelRejected(TravelRejectReason.PlanetaryViewBusy, projectId, project, travel.ToString());
                return false;
            }
            ClearTravelStartNotice();
            return true;
        }

        /// <summary>
        /// Flies from the current orientation and altitude either to the intro's point and distance
        /// or to the project centre at 0.54 of Handoff. A scroll that was already running without a
        /// pause cannot cancel this flight until the wheel rests.
        /// </summary>
        public void Enter(string projectId)
        {
            if (!TryAcceptTravelStart(projectId, out GlobeData.Project project)) return;
            GlobeInput.Interrupt();
            targetProject = projectId;
            LoadMarker.Begin(bootstrap.Server?.Server, bootstrap.AuthorityConfigFor(projectId).WorldNamespace, projectId, "travel");
            LoadMarker.Dismiss(projectId);
            Interface.RefreshLoadNote();
            geographicSite = false;
            LoadProfile.TravelStarted(projectId);
            BeginEntry();
            intro = LoadIntro(projectId);
            flight = intro != null
                ? NavigationFlight.Create(Globe.Orientation, GlobeInput.Meters, intro.FlightLat, intro.FlightLon, intro.FlightMeters, GlobeInput.Aspect, true)
                : NavigationFlight.Create(Globe.Orientation, GlobeInput.Meters, project.center.lat, project.center.lon, Handoff * 0.54, GlobeInput.Aspect, true);
            flight.StartMotion(out logDistance, out logVelocity, out logTarget);
            travel = Travel.Flight;
            entryStartedAt = Time.unscaledTime;
            wheelPausedSinceEntry = Time.unscaledTime - lastScrollAt >= WheelPauseSeconds;
        }

        /// <summary>
        /// True on any frame whose vertical wheel value is above a tiny threshold. It is false when
        /// there is no mouse.
        /// </summary>
        private static bool ScrollingNow()
        {
            return Mouse.current is { } mouse && Mathf.Abs(mouse.scroll.ReadValue().y) > 0.0001f;
        }

        /// <summary>
        /// Any pause in scrolling of at least WheelPauseSeconds marks the wheel as paused since the
        /// entry began.
        /// </summary>
        private void TrackScroll()
        {
            if (ScrollingNow())
            {
                lastScrollAt = Time.unscaledTime;
                return;
            }
            if (Time.unscaledTime - lastScrollAt >= WheelPauseSeconds)
                wheelPausedSinceEntry = true;
        }

        /// <summary>
        /// Per-entry reset shared by Enter and the wheel approach. It starts the inward cover and
        /// the travel surfaces. The drain, packs and connection flags are cleared so PrepareSite
        /// starts them over for this target.
        /// </summary>
        private void BeginEntry()
        {
            ClearTravelStartNotice();
            entering = true;
            introHandoff = false;
            drain = null;
            packsStarted = false;
            connectionStarted = false;
            blendStarted = false;
            blendWeight = 0f;
            coverInward = true;
            Cover.Begin();
            Surfaces.SetView(SurfaceScope.Travel);
            Interface.ShowIntro(false);
        }

        /// <summary>
        /// The aimed project is the one under the wheel anchor's screen point plus the globe shift.
        /// A wheel approach to another project is cancelled. A new approach starts only when the
        /// aim is armed, no travel or controller flight is running, and this aim has not been tried
        /// yet.
        /// </summary>
        private void UpdateWheelEntry()
        {
            string aimed = null;
            if (GlobeInput.WheelEntryArmed && GlobeInput.Anchor is { } anchor)
                aimed = GlobeMath.AimedProject(Globe.Data.projects, (lat, lon) => GlobeInput.Project(lat, lon, false),
                    anchor.ndc + Globe.Shift, true)?.id;
            if (aimed != eligibleId)
            {
                eligibleId = aimed;
                wheelAttempted = false;
            }
            if (travel == Travel.Geographic && aimed != targetProject)
                CancelEntry();
            if (aimed == null || travel != Travel.None || GlobeInput.Flight != null || wheelAttempted) return;
            wheelAttempted = true;
            targetProject = aimed;
            BeginEntry();
            intro = LoadIntro(aimed);
            travel = Travel.Geographic;
        }

        /// <summary>
        /// A wheel zoom while not entering allows one more try at the same aimed project.
        /// </summary>
        private void WheelZoomed(bool movingCloser)
        {
            if (!entering)
                wheelAttempted = false;
        }

        /// <summary>
        /// A running globe-out hands the zoom back first, so the controller starts from the current
        /// camera.
        /// </summary>
        private void ZoomOutLevel()
        {
            if (travel == Travel.GlobeOut)
                HandGlobeBack();
            CancelEntry();
            GlobeInput.ZoomOutLevel();
        }

        /// <summary>
        /// Cancels any entry and globe-out so the controller's framing is not overridden by travel.
        /// </summary>
        public void FrameProjects(IReadOnlyList<GlobeData.Project> projects)
        {
            if (Current != Mode.Globe) return;
            if (travel == Travel.GlobeOut)
                HandGlobeBack();
            CancelEntry();
            Interface.ShowIntro(false);
            GlobeInput.FrameProjects(projects);
        }

        public void CancelEntry()
        {
            CancelEntry(true);
        }

        /// <summary>
        /// Acts only while entering on the globe. The loading line and pack state are kept while a
        /// site switch runs, and cleared once that switch has stopped. A cancelled flight gives its
        /// current altitude back to the controller. With restore set, the previously shown site is
        /// rebuilt.
        /// </summary>
        private void CancelEntry(bool restore)
        {
            if (!entering || Current != Mode.Globe) return;
            if (switching == null)
                LoadingStatus.Clear();
            bool flying = travel == Travel.Flight;
            travel = Travel.None;
            flight = null;
            entering = false;
            LoadMarker.End(targetProject, null, false, "the entry ended on the planetary view");
            EndLighterLoad();
            drain = null;
            if (switching == null)
                PackTravel.Forget(targetProject);
            Cover.Cancel();
            Surfaces.SetView(SurfaceScope.Planet);
            Interface.ShowIntro(true);
            if (flying)
                GlobeInput.SetMeters(GlobeInput.Meters);
            if (switching != null)
            {
                StopCoroutine(switching);
                switching = null;
                LoadingStatus.Clear();
            }
            if (restore)
                RestoreSite();
        }

        /// <summary>
        /// Rebuilds SiteProject when another site is loaded, for example one built for a cancelled
        /// entry.
        /// </summary>
        private void RestoreSite()
        {
            if (bootstrap.siteId == SiteProject || switching != null) return;
            switching = SwitchSite(SiteProject);
            StartCoroutine(switching);
        }

        /// <summary>
        /// Cancel request from GlobeInput. It is refused once the cover has started, within the
        /// grace time, or while a scroll from before the entry keeps going. Returns true when the
        /// flight was cancelled.
        /// </summary>
        private bool CancelFlight()
        {
            if (travel != Travel.Flight || Cover.Amount > 0f) return false;
            if (Time.unscaledTime - entryStartedAt < EntryGraceSeconds) return false;
            if (ScrollingNow() && !wheelPausedSinceEntry) return false;
            CancelEntry();
            return true;
        }

        #endregion

        #region problems

        /// <summary>
        /// The failure count is recorded so LeaveFailedSite does not report the same error again.
        /// If the site HUD exists and another site is loaded, the shown site is rebuilt only after
        /// the dialog closes without a retry. Otherwise it is rebuilt at once.
        /// </summary>
        private void FailEntry(SiteProblem problem, string message, string world = null, int status = 0)
        {
            string text = "Could not open the project. " + message;
            Debug.LogError(text);
            string project = targetProject;
            reportedFailures = bootstrap.ConnectionFailures;
            bool restoreLater = switching == null && bootstrap.Interface != null && bootstrap.siteId != SiteProject;
            CancelEntry(!restoreLater);
            restoreAfterProblem = restoreLater;
            Toast?.Invoke(text);
            ShowProblem("Cannot open " + (SiteName(project) ?? project), problem, project, message, world, status);
        }

        /// <summary>
        /// Prefers the live session's address, then the address used for checks.
        /// </summary>
        private string ServerAddress => bootstrap.Session?.Client?.BaseUrl ?? bootstrap.AuthorityConfigForChecks().BaseUrl;

        /// <summary>
        /// Retry enters the same project again, but only if still on the globe. Start-over is
        /// offered for stalls and server errors when the server reports the capability. Closed
        /// saved worlds get recovery actions through a client that keeps its token. The reopen
        /// stores the token on the bootstrap, then enters again from the globe or reconnects in the
        /// site.
        /// </summary>
        private void ShowProblem(string title, SiteProblem problem, string project, string detail, string world = null, int status = 0)
        {
            ProblemShown = title;
            ProblemKind = problem;
            openProblem = new OpenProblem
            {
                Title = title,
                Text = SiteProblemText.For(problem, SiteName(world ?? project) ?? world ?? project, world ?? project, ServerAddress, null),
                Detail = detail + " (server: " + ServerAddress + ")",
                Retry = () =>
                {
                    if (Current == Mode.Globe)
                        Enter(project);
                },
            };
            string failedWorld = world ?? project;
            if ((problem == SiteProblem.Stalled || problem == SiteProblem.ServerError || problem == SiteProblem.Unknown && status >= 500)
                && StartOverOffered(failedWorld))
            {
                openProblem.StartOver = () =>
                {
                    if (Current == Mode.Globe)
                        StartCoroutine(AskStartOverAfterRestore(failedWorld));
                };
            }
            if (problem == SiteProblem.SavedWorldsClosed)
            {
                AuthorityConfig config = bootstrap.AuthorityConfigForChecks();
                config.PersistToken = true;
                var client = new AuthorityClient(config, null);
                openProblem.SavedWorlds = new SavedWorldRecovery
                {
                    List = cancel => client.ListSavedWorldsAsync(cancel),
                    Reopen = async (owner, cancel) => bootstrap.ReopenedToken = await client.ReopenSavedWorldsAsync(owner, cancel),
                    SiteName = id => SiteName(id) ?? id,
                    AfterReopen = () =>
                    {
                        if (Current == Mode.Globe)
                        {
                            Enter(project);
                            return;
                        }
                        bootstrap.ConnectAsync();
                    },
                };
            }
            PresentProblem();
        }

        /// <summary>
        /// Without a site HUD, the globe HUD shows a short pending note, and SwitchSite calls this
        /// again once the HUD exists. Otherwise the note is cleared and the full dialog opens.
        /// </summary>
        private void PresentProblem()
        {
            OpenProblem problem = openProblem;
            if (problem != null && bootstrap.Interface == null)
            {
                Interface.SetPendingProblem(problem.Title + ". " + problem.Text.Explanation + " The details appear in a moment.");
                return;
            }
            Interface.SetPendingProblem(null);
            if (problem == null) return;
            bootstrap.Interface.ShowProblem(problem.Title, problem.Text, problem.Detail, problem.Retry,
                retried => ProblemClosed(problem, retried), problem.SavedWorlds, problem.StartOver);
        }

        /// <summary>
        /// Ignores a close from a dialog that has since been replaced. The earlier site is restored
        /// only if asked for, not retried, and still on the globe with no entry running.
        /// </summary>
        private void ProblemClosed(OpenProblem problem, bool retried)
        {
            if (openProblem != problem) return;
            openProblem = null;
            bool restore = restoreAfterProblem && !retried;
            restoreAfterProblem = false;
            if (restore && Current == Mode.Globe && !entering)
                RestoreSite();
        }

        #endregion

        #region server checks

        /// <summary>
        /// Checks health every 10 s until the server answers. It stops, clearing the banner, if the
        /// configured server changes in the meantime. Every failure sets the banner and logs, and
        /// the first one opens the server picker when no picker is open. A healthy answer closes an
        /// untouched unreachable picker and then checks access. Allowed access goes on to read
        /// features. A refusal leaves a banner that reads differently for version mismatches.
        /// </summary>
        private async Task CheckServerAsync()
        {
            AuthorityConfig config = bootstrap.AuthorityConfigForChecks();
            var client = new AuthorityClient(config, null);
            string advice = ServerSetting.IsLocal(config.BaseUrl)
                ? KitText.RestartServer(Application.platform, null)
                : "Check the network connection and the server address.";
            while (this != null)
            {
                string problem;
                try
                {
                    problem = await client.CheckHealthAsync(destroyCancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                if (this == null) return;
                if (bootstrap.Server?.Server != config.BaseUrl)
                {
                    Interface.SetServerBanner(null);
                    ServerProblem = null;
                    return;
                }
                ServerProblem = problem;
                Interface.SetServerBanner(problem == null ? null
                    : "Can't reach the world server at " + config.BaseUrl + ", so projects can't open. " + advice + " (" + problem + ")");
                if (problem != null)
                {
                    Debug.LogError("Startup check: the world server at " + config.BaseUrl + " is not reachable: " + problem);
                    if (!pickerOpenedForUnreachable && !ServerPicker.AutomationRun && ServerPicker.Current == null)
                    {
                        pickerOpenedForUnreachable = true;
                        bootstrap.OpenServerPicker(null)?.ShowUnreachable(config.BaseUrl, problem);
                    }
                }
                else
                {
                    if (ServerPicker.Current is { OpenedForUnreachable: true } picker)
                        picker.DismissIfUntouched();
                    ServerVersionNotice.Consider();
                    Interface.RefreshLoadNote();
                    break;
                }
                try
                {
                    await Awaitable.WaitForSecondsAsync(10f, destroyCancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
            (string Refusal, SiteProblem Kind) access;
            // Counted as a feature request so FeatureAsksRunning covers the access check too.
            FeatureAsksRunning++;
            try
            {
                access = await client.CheckAccessAsync(destroyCancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                FeatureAsksRunning--;
            }
            if (this == null) return;
            if (access.Refusal == null)
            {
                await ReadFeaturesAsync(client);
                return;
            }
            ServerProblem = access.Refusal;
            SiteProblemText text = SiteProblemText.For(access.Kind, "", "", config.BaseUrl, null);
            Interface.SetServerBanner(access.Kind is SiteProblem.AppTooOld or SiteProblem.ServerTooOld
                ? "World server at " + config.BaseUrl + ": " + text.Explanation + " " + text.Action
                : "World server at " + config.BaseUrl + " refused this app: " + access.Refusal);
            Debug.LogError("Startup check: the world server at " + config.BaseUrl + " refused this app: " + access.Refusal);
        }

        /// <summary>
        /// Started without awaiting, with a fresh client for the check address.
        /// </summary>
        public void RefreshFeatures()
        {
            ReadFeaturesAsync(new AuthorityClient(bootstrap.AuthorityConfigForChecks(), null));
        }

        /// <summary>
        /// Only refreshes after the first answer has come in, and only when the gap since the last
        /// request has passed.
        /// </summary>
        private void AskFeaturesIfDue(float gapSeconds)
        {
            if (!ServerFeatures.Answered || Time.realtimeSinceStartup - featuresAskedAt < gapSeconds) return;
            RefreshFeatures();
        }

        /// <summary>
        /// Probes only on the globe, one at a time, and not while a startup problem stands. The
        /// first due call only starts the clock.
        /// </summary>
        private void CheckServerHealthIfDue()
        {
            if (Current != Mode.Globe || serverHealthCheckRunning || ServerProblem != null || bootstrap == null) return;
            string server = bootstrap.Server?.Server;
            if (string.IsNullOrEmpty(server)) return;
            float interval = ServerSetting.IsLocal(server) ? LocalHealthCheckSeconds : RemoteHealthCheckSeconds;
            if (serverHealthCheckedAt <= 0f)
            {
                serverHealthCheckedAt = Time.realtimeSinceStartup;
                return;
            }
            if (Time.realtimeSinceStartup - serverHealthCheckedAt < interval) return;
            serverHealthCheckedAt = Time.realtimeSinceStartup;
            ProbeServerHealthAsync();
        }

        /// <summary>
        /// A failure is logged only when its text differs from the previous one. A success clears
        /// the text, so the same failure later logs again.
        /// </summary>
        private async Task ProbeServerHealthAsync()
        {
            serverHealthCheckRunning = true;
            try
            {
                var client = new AuthorityClient(bootstrap.AuthorityConfigForChecks(), null);
                string problem = await client.CheckHealthAsync(destroyCancellationToken);
                if (problem == null)
                {
                    lastServerHealthProblem = null;
                    return;
                }
                if (!string.Equals(problem, lastServerHealthProblem, StringComparison.Ordinal))
                {
                    lastServerHealthProblem = problem;
                    Debug.LogWarning("Server /health check failed: " + problem);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                serverHealthCheckRunning = false;
            }
        }

        /// <summary>
        /// Number of access checks and feature reads still running.
        /// </summary>
        public int FeatureAsksRunning { get; private set; }

        private async Task ReadFeaturesAsync(AuthorityClient client)
        {
            FeatureAsksRunning++;
            try
            {
                await AskFeaturesAsync(client);
            }
            finally
            {
                FeatureAsksRunning--;
            }
        }

        /// <summary>
        /// The request time is stamped first, so AskFeaturesIfDue starts no second request while
        /// this one runs. Health is checked first if this client has not checked yet. A failed read
        /// keeps the values already held for this server, or else applies an empty set so every
        /// switch keeps its default. The answer is dropped if the server changed meanwhile.
        /// </summary>
        private async Task AskFeaturesAsync(AuthorityClient client)
        {
            featuresAskedAt = Time.realtimeSinceStartup;
            string server = client.BaseUrl;
            bool held = ServerFeatures.Server == server;
            JObject features;
            try
            {
                if (client.LastHealth == null)
                {
                    string problem = await client.CheckHealthAsync(destroyCancellationToken);
                    if (problem != null)
                    {
                        Debug.LogWarning("Features: the world server at " + server + " is not reachable (" + problem + "); "
                            + (held ? "the switches stay as it last said." : "every switch keeps its app default."));
                        return;
                    }
                }
                features = await client.ReadFeaturesAsync(destroyCancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception error)
            {
                Debug.LogWarning("Features: the world server at " + server + " did not say which features are on (" + error.Message + "); "
                    + (held ? "the switches stay as it last said." : "every switch keeps its app default."));
                if (held) return;
                features = new JObject();
            }
            if (this == null || bootstrap.Server?.Server != server) return;
            ServerFeatures.Take(server, features);
        }

        public string ServerProblem { get; private set; }
        public SiteProblem ProblemKind { get; private set; }
        public string ProblemShown { get; private set; }

        /// <summary>
        /// Reacts once per new connection failure that has an error. On the globe it only records
        /// the count. In the site it waits while travel other than landing or arrival runs, then
        /// returns to the globe and shows the problem. The title says "Cannot open" if the world
        /// never showed.
        /// </summary>
        private void LeaveFailedSite()
        {
            if (bootstrap.ConnectionFailures == reportedFailures || bootstrap.ConnectionError == null) return;
            if (Current != Mode.Site)
            {
                reportedFailures = bootstrap.ConnectionFailures;
                return;
            }
            if (travel != Travel.None && travel != Travel.Landing && travel != Travel.Arrival) return;
            reportedFailures = bootstrap.ConnectionFailures;
            Debug.LogError("Closed " + SiteProject + ": " + bootstrap.ConnectionError);
            string name = SiteName(SiteProject) ?? SiteProject;
            string title = bootstrap.View?.World == null ? "Cannot open " + name : name + " was closed";
            ReturnToGlobe();
            ShowProblem(title, bootstrap.ConnectionProblem, SiteProject, bootstrap.ConnectionError, null, bootstrap.ConnectionStatus);
        }

        #endregion

        #region travel flight

        /// <summary>
        /// One frame of the travel state machine. Each case either advances its animation or moves
        /// to the next state, and the handoffs return early so nothing else runs on that frame.
        /// </summary>
        private void StepTravel(float delta)
        {
            switch (travel)
            {
                case Travel.Flight:
                {
                    // The flight steps in log distance. The globe distance is that many meters
                    // turned into radius units.
                    Globe.Orientation = flight.Step(ref logDistance, ref logVelocity, ref logTarget, delta, out bool arrived);
                    Globe.Distance = (float)GlobeMath.MetersToRadius(Math.Exp(logDistance));
                    // Runs every frame, so packs, session drain and site switch start as soon as
                    // each is allowed.
                    PrepareSite();
                    // Once arrived under the cover and not ready, the load profile is told whether
                    // packs or the world are what it is waiting for.
                    if (travel == Travel.Flight && arrived && Cover.Covered && !blendStarted && !SiteReady())
                    {
                        bool waitsForWorld = PackTravel.WaitsForWorld(targetProject);
                        LoadProfile.Waiting(delta,
                            !waitsForWorld && (PackTravel.Pending(targetProject) || PackTravel.DetailWaits(targetProject)),
                            waitsForWorld || !bootstrap.Building && bootstrap.View?.World == null);
                    }
                    // The handoff needs the approach phase, a full cover and a ready site. With an
                    // intro it jumps to the intro view. Otherwise the first such frame only starts
                    // the blend and points the zoom at the lesser of the site framing distance and
                    // 0.8 of the inner band.
                    if (travel == Travel.Flight && flight.Phase == "approach" && Cover.Covered && SiteReady())
                    {
                        if (intro != null)
                        {
                            HandoffToIntro();
                            return;
                        }
                        if (!blendStarted)
                        {
                            blendStarted = true;
                            blendWeight = 0f;
                            logTarget = Math.Log(Math.Min(Framing().Distance, Band(0d, 0d, 0f).Inner * 0.8));
                            return;
                        }
                        // The weight rises at most 1.5 per second and never above the camera's
                        // place in the band. With an outer of 1000 m and inner of 550 m, a camera
                        // at 775 m sits halfway, so LocalWeight gives 0.5. A full weight hands off
                        // at the site centre.
                        blendWeight = Mathf.Min(LocalWeight(Math.Exp(logDistance), Band(0d, 0d, 0f)), blendWeight + delta * 1.5f);
                        if (!(blendWeight < 1f))
                        {
                            HandoffToSite((float)Math.Exp(logDistance), TopDown, 0f, bootstrap.GroundY(0f, 0f), Vector2.zero, true);
                            return;
                        }
                    }
                    break;
                }
                // The wheel approach blends only while the camera is strictly inside the place's
                // regional box. It hands off at the camera's own local position and heading
                // without landing.
                case Travel.Geographic:
                {
                    PrepareSite();
                    if (travel == Travel.Geographic && Cover.Covered && SiteReady())
                    {
                        if (intro != null)
                        {
                            HandoffToIntro();
                            return;
                        }
                        var (lat, lon, heading, _) = GlobeInput.CurrentView();
                        // Direct indexing: the target must be in the travel table.
                        GlobeData.Bbox box = Globe.Data.travel[targetProject].regionalBbox;
                        if (lat > box.south && lat < box.north && lon > box.west && lon < box.east)
                        {
                            blendWeight = Mathf.Min(LocalWeight(GlobeInput.Meters, Band(lat, lon, heading)), blendWeight + delta * 1.5f);
                            if (!(blendWeight < 1f))
                            {
                                GlobeData.LatLon center = Globe.Data.travel[targetProject].center;
                                Vector2 local = GeoToLocal(lat, lon, center.lat, center.lon);
                                HandoffToSite((float)GlobeInput.Meters, TopDown, heading, bootstrap.GroundY(local.x, local.y), local, false);
                                return;
                            }
                        }
                    }
                    break;
                }
                // A finished or missing warm-up clears the line and goes on to the photo or the
                // landing.
                case Travel.Warmup:
                    if (warmup == null || !warmup.MoveNext())
                    {
                        warmup = null;
                        StartupTimeline.Mark("site warm-up done");
                        LoadingStatus.Clear();
                        AfterWarmup(warmupLand);
                    }
                    break;
                case Travel.Photo:
                    if (photo == null || !photo.MoveNext())
                    {
                        StopPhoto();
                        StartupTimeline.Mark("then and now photo done");
                        FinishHandoff(photoLand);
                    }
                    break;
                case Travel.Landing:
                {
                    // Any camera input ends the landing where it is. The current distance becomes
                    // the entry allowance.
                    if (UserTookControl(true))
                    {
                        SiteCameraController taken = bootstrap.CameraController;
                        taken.EntryAllowance = taken.Distance;
                        EndSiteTravel();
                        return;
                    }
                    elapsed += delta;
                    // Smoothstep over 2.4 s. A ground landing moves toward the orbit pitch and
                    // then bends to eye level as the distance shrinks. Yaw takes the shorter way
                    // round through atan2. A geographic site keeps its yaw.
                    float t = Mathf.Min(1f, elapsed / 2.4f);
                    float eased = t * t * (3f - 2f * t);
                    SiteCameraController controller = bootstrap.CameraController;
                    GlobeMath.StepLogZoom(ref logDistance, ref logVelocity, logTarget, delta, 1.5);
                    float distance = (float)Math.Exp(logDistance);
                    controller.Pitch = groundLanding
                        ? Mathf.Lerp(Mathf.Lerp(startPitch, orbitPitch, eased), landingPitch, EyeLevel.Weight(distance))
                        : Mathf.Lerp(startPitch, landingPitch, eased);
                    controller.Yaw = geographicSite
                        ? startYaw
                        : startYaw + Mathf.Atan2(Mathf.Sin(landingYaw - startYaw), Mathf.Cos(landingYaw - startYaw)) * eased;
                    controller.Target = Vector3.Lerp(startTarget, landingTarget, eased);
                    controller.Distance = distance;
                    controller.Apply();
                    // Ends once time is up and the log distance is within 0.02 of the target,
                    // about 2%.
                    if (t >= 1f && Math.Abs(logDistance - logTarget) < 0.02)
                        EndSiteTravel();
                    break;
                }
                case Travel.Arrival:
                {
                    // Input hands the camera over from the arrival shot. Otherwise the shot plays
                    // until Step returns false.
                    if (UserTookControl(true))
                    {
                        arrival.HandOver();
                        arrival = null;
                        SiteCameraController taken = bootstrap.CameraController;
                        taken.EntryAllowance = taken.Distance;
                        EndSiteTravel();
                        return;
                    }
                    if (!arrival.Step(delta))
                    {
                        arrival = null;
                        EndSiteTravel();
                    }
                    break;
                }
                case Travel.LocalOut:
                {
                    // Scrolling inward during the climb cancels the return and lands again.
                    if (InwardWheel(out float factor))
                    {
                        Reland(factor);
                        return;
                    }
                    elapsed += delta;
                    float t = Mathf.Min(1f, elapsed / 2.4f);
                    float eased = t * t * (3f - 2f * t);
                    SiteCameraController controller = bootstrap.CameraController;
                    // Keeps the climb below 0.995 of the outer band. When the camera is already
                    // moving outward fast, the rate is raised so it stops in time. With a log
                    // velocity of 3 and 1 log unit left, the rate becomes 3 instead of 1.5.
                    double outer = Math.Log(ReturnBand().Outer * 0.995);
                    double rate = 1.5;
                    double left = outer - logDistance;
                    if (left > 0d)
                    {
                        rate = Math.Max(rate, Math.Max(0d, logVelocity) / left);
                        logTarget = Math.Min(logTarget, outer);
                    }
                    GlobeMath.StepLogZoom(ref logDistance, ref logVelocity, logTarget, delta, rate);
                    controller.Pitch = Mathf.Lerp(startPitch, TopDown, eased);
                    // A normal return also turns the yaw back to zero and moves the target to the
                    // site centre on the ground.
                    if (returnView == null)
                    {
                        controller.Yaw = startYaw + Mathf.Atan2(Mathf.Sin(-startYaw), Mathf.Cos(-startYaw)) * eased;
                        controller.Target = Vector3.Lerp(startTarget, SiteFrame.ToUnity(0f, bootstrap.GroundY(0f, 0f), 0f), eased);
                    }
                    controller.Distance = (float)Math.Exp(logDistance);
                    controller.Apply();
                    // After 2.4 s the fade starts. A normal return aims no lower than the current
                    // distance and no higher than the lesser of 1.3 Handoff and the overview
                    // distance.
                    if (!(t < 1f))
                    {
                        travel = Travel.FadeOut;
                        elapsed = 0f;
                        if (returnView == null)
                            logTarget = Math.Log(Math.Max(Math.Exp(logDistance), Math.Min(Handoff * 1.3, returnFrame.meters)));
                    }
                    break;
                }
                case Travel.FadeOut:
                {
                    elapsed += delta;
                    SiteCameraController controller = bootstrap.CameraController;
                    // Waits 0.75 s and a full cover before switching to the globe. The globe is
                    // then turned to the return point, or the site centre, and swings toward the
                    // overview frame.
                    GlobeMath.StepLogZoom(ref logDistance, ref logVelocity, logTarget, delta, 1.5);
                    controller.Distance = (float)Math.Exp(logDistance);
                    controller.Apply();
                    if (!(elapsed < 0.75f) && Cover.Covered)
                    {
                        // Direct indexing: SiteProject must be in the travel table.
                        GlobeData.LatLon center = Globe.Data.travel[SiteProject].center;
                        ShowGlobe();
                        globeStart = returnView is { } view
                            ? GlobeMath.DestinationOrientation(view.Lat, view.Lon, view.Heading)
                            : GlobeMath.DestinationOrientation(center.lat, center.lon, 0f);
                        globeTarget = GlobeMath.DestinationOrientation(returnFrame.lat, returnFrame.lon, 0f);
                        Globe.Orientation = globeStart;
                        Globe.Distance = (float)GlobeMath.MetersToRadius(Math.Exp(logDistance));
                        logTarget = Math.Log(returnFrame.meters);
                        elapsed = 0f;
                        travel = Travel.GlobeOut;
                    }
                    break;
                }
                case Travel.GlobeOut:
                {
                    // Input hands the zoom back to the globe controller at once.
                    if (UserTookControl(false))
                    {
                        HandGlobeBack();
                        return;
                    }
                    elapsed += delta;
                    // Turns over 1.2 s with smoothstep, and hands back when both the turn and the
                    // zoom are done.
                    float t = Mathf.Min(1f, elapsed / 1.2f);
                    GlobeMath.StepLogZoom(ref logDistance, ref logVelocity, logTarget, delta, 1.5);
                    Globe.Orientation = Quaternion.Slerp(globeStart, globeTarget, t * t * (3f - 2f * t));
                    Globe.Distance = (float)GlobeMath.MetersToRadius(Math.Exp(logDistance));
                    if (!(t < 1f) && Math.Abs(logDistance - logTarget) < 0.02)
                        HandGlobeBack();
                    break;
                }
            }
        }

        /// <summary>
        /// Ends travel and gives the log zoom state to the controller, so its own zoom continues
        /// from the same distance and speed.
        /// </summary>
        private void HandGlobeBack()
        {
            travel = Travel.None;
            GlobeInput.LogDistance = logDistance;
            GlobeInput.LogTarget = logTarget;
            GlobeInput.LogVelocity = logVelocity;
        }

        /// <summary>
        /// Open dialogs block takeover. Any of these counts as taking control: a touch, a wheel
        /// turn or button press off the interface, or a key. The keys are the site camera-move keys
        /// in the site and the globe-north-up shortcut on the globe.
        /// </summary>
        private bool UserTookControl(bool site)
        {
            var mouse = Mouse.current;
            if (Interface.DialogOpen) return false;
            if (TouchReader.Pressed(p => Interface.PointerOverInterfaceAt(p, false))) return true;
            if (mouse != null && !Interface.PointerOverInterface(true) && Mathf.Abs(mouse.scroll.ReadValue().y) > 0.0001f) return true;
            if (mouse != null && !Interface.PointerOverInterface(false) &&
                (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame || mouse.middleButton.wasPressedThisFrame)) return true;
            return KeyInput.AnyPressed(site ? SiteController.CameraMoveKeys : Shortcuts.KeysOf("globe-north-up"));
        }

        /// <summary>
        /// Once per entry. It counts as started only when PackTravel returns a handle, so a null
        /// result tries again next frame.
        /// </summary>
        private void StartPacks()
        {
            if (packsStarted) return;
            NearFetch.Travel(targetProject);
            packsStarted = PackTravel.Start(targetProject, SiteName(targetProject),
                bootstrap.AuthorityConfigFor(targetProject), PackPriority.Travel) != null;
        }

        /// <summary>
        /// Nothing runs while a switch is running. For a different site, packs start, then the
        /// current session's changes are drained for up to 30 s. Switching waits until both the
        /// drain and a full cover are done. A failed or false drain fails the entry, naming the
        /// loaded site. For the loaded site, one connect is started if needed, and a connection
        /// error fails the entry.
        /// </summary>
        private void PrepareSite()
        {
            if (switching != null) return;
            if (bootstrap.siteId == targetProject)
                StartPacks();
            if (bootstrap.siteId != targetProject)
            {
                StartPacks();
                drain ??= bootstrap.Session != null
                    ? bootstrap.Session.DrainAsync(TimeSpan.FromSeconds(30)) : Task.FromResult(true);
                if (!drain.IsCompleted || !Cover.Covered) return;
                bool drained = drain.Status == TaskStatus.RanToCompletion && drain.Result;
                drain = null;
                if (!drained)
                {
                    var session = bootstrap.Session;
                    var error = session?.LastError;
                    bool answered = session?.Connected ?? false;
                    FailEntry(UnsentChanges.Problem(error, session?.CatchUp != null), UnsentChanges.Detail(session?.Pending.Count ?? 0, error, answered), bootstrap.siteId);
                    return;
                }
                switching = SwitchSite(targetProject);
                StartCoroutine(switching);
                connectionStarted = true;
                return;
            }
            if (bootstrap.ConnectionError != null || bootstrap.NeedsSession)
            {
                if (!connectionStarted) { connectionStarted = true; bootstrap.ConnectAsync(); }
            }
            if (bootstrap.ConnectionError != null)
                FailEntry(bootstrap.ConnectionProblem, bootstrap.ConnectionError, status: bootstrap.ConnectionStatus);
        }

        /// <summary>
        /// -travelIntro off disables intros. A broken intro is logged and treated as having none.
        /// </summary>
        private static SiteTravelIntro LoadIntro(string projectId)
        {
            if (LaunchArguments.Value("-travelIntro") == "off") return null;
            try
            {
                return SiteTravelIntro.Load(projectId);
            }
            catch (Exception error)
            {
                Debug.LogError("Travel intro for " + projectId + " is broken, so the entry lands as before: " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Fits the intro framing to the camera's field of view and aspect, or uses the intro's own
        /// distance if there is no camera.
        /// </summary>
        private void HandoffToIntro()
        {
            introHandoff = true;
            Camera camera = bootstrap.CameraController.GetComponent<Camera>();
            float distance = camera != null
                ? intro.Fit(bootstrap.GroundY, camera.fieldOfView, GlobeInput.Aspect)
                : intro.Distance;
            Debug.Log(FormattableString.Invariant(
                $"Travel intro: the ground view at {distance:F1} m, target {intro.TargetX:F1}, {intro.TargetZ:F1} (the intro's {intro.Distance:F1} m; aspect {GlobeInput.Aspect:F2})."));
            Vector2 target = new Vector2(intro.TargetX, intro.TargetZ);
            HandoffToSite(distance, intro.Pitch, intro.Yaw, bootstrap.GroundY(target.x, target.y) + intro.TargetLift, target, false);
        }

        /// <summary>
        /// SiteProject switches to the target here. The site controller stays disabled while travel
        /// drives it, and the log zoom restarts at this distance with no velocity. An unfinished
        /// warm-up runs first.
        /// </summary>
        private void HandoffToSite(float distance, float pitch, float yaw, float groundY, Vector2 localTarget, bool land)
        {
            SiteProject = targetProject;
            LoadProfile.WorldShown();
            PackPrefetch.Arrived(SiteProject);
            NearFetch.SiteShown(SiteProject);
            ShowSite();
            GlobeInput.Interrupt();
            SiteCameraController controller = bootstrap.CameraController;
            controller.enabled = false;
            controller.Distance = distance;
            controller.Pitch = pitch;
            controller.Yaw = yaw;
            controller.Target = SiteFrame.ToUnity(localTarget.x, groundY, localTarget.y);
            controller.Apply();
            logDistance = Math.Log(distance);
            logVelocity = 0d;
            controller.EntryAllowance = 0f;
            StartupTimeline.Mark("travel handoff to the site");
            if (!SiteWarmup.Done(bootstrap))
            {
                warmup = SiteWarmup.Tour(bootstrap);
                warmupLand = land;
                travel = Travel.Warmup;
                return;
            }
            AfterWarmup(land);
        }

        /// <summary>
        /// A then-and-now photo plays first when one is due at arrival.
        /// </summary>
        private void AfterWarmup(bool land)
        {
            StopPhoto();
            photo = ThenNow.AtArrival(bootstrap);
            if (photo != null)
            {
                photoLand = land;
                travel = Travel.Photo;
                return;
            }
            FinishHandoff(land);
        }

        /// <summary>
        /// Disposing the enumerator runs its cleanup even if it stopped part-way.
        /// </summary>
        private void StopPhoto()
        {
            (photo as IDisposable)?.Dispose();
            photo = null;
        }

        /// <summary>
        /// An intro or wheel entry ends travel here. Otherwise an arrival camera plays if there is
        /// one, or else the landing eases in from the current camera. With a ground end, the
        /// landing heads to that point at 3 m, pitch 0.04 and the negated heading in radians.
        /// </summary>
        private void FinishHandoff(bool land)
        {
            SiteCameraController controller = bootstrap.CameraController;
            float distance = controller.Distance;
            float pitch = controller.Pitch;
            float yaw = controller.Yaw;
            if (introHandoff)
            {
                introHandoff = false;
                geographicSite = false;
                StartupTimeline.Mark("travel intro: the ground view");
                EndSiteTravel();
                return;
            }
            if (!land)
            {
                geographicSite = true;
                controller.EntryAllowance = distance;
                EndSiteTravel();
                return;
            }
            var framing = LandingFraming();
            ArrivalCamera camera = ArrivalCamera.For(bootstrap, framing.Target, framing.Distance, framing.Pitch);
            if (camera != null)
            {
                StartupTimeline.Mark("arrival starts");
                arrival = camera;
                travel = Travel.Arrival;
                return;
            }
            startPitch = pitch;
            startYaw = yaw;
            startTarget = controller.Target;
            landingPitch = framing.Pitch;
            landingDistance = framing.Distance;
            landingTarget = framing.Target;
            landingYaw = 0f;
            orbitPitch = framing.Pitch;
            groundLanding = false;
            if (GroundEnd() is { } end)
            {
                groundLanding = true;
                landingTarget = SiteFrame.ToUnity(end.At.x, bootstrap.GroundY(end.At.x, end.At.y), end.At.y);
                landingDistance = 3f;
                landingPitch = 0.04f;
                landingYaw = -end.HeadingDegrees * Mathf.Deg2Rad;
                Debug.Log($"Landing: the ground end at ({end.At.x:0.0}, {end.At.y:0.0}), heading {end.HeadingDegrees:0}°.");
            }
            logTarget = Math.Log(landingDistance);
            elapsed = 0f;
            travel = Travel.Landing;
        }

        /// <summary>
        /// Gives the camera back by framing it where travel left it, and marks the load done and
        /// interactive.
        /// </summary>
        private void EndSiteTravel()
        {
            LoadingStatus.Clear();
            StartupTimeline.Interactive("travel landed");
            LoadMarker.End(SiteProject, null, true, "its world shows");
            MemoryReport.LogCeiling("after landing at " + SiteProject);
            SiteCameraController controller = bootstrap.CameraController;
            controller.Frame(controller.Target, controller.Distance, controller.Pitch, controller.Yaw);
            controller.enabled = true;
            travel = Travel.None;
            entering = false;
            bootstrap.Interface?.ShowThenNowAfterArrival();
        }

        /// <summary>
        /// Allowed only in the site, when idle or while landing or arriving. A project missing from
        /// the file list does nothing. Leaving during a landing keeps its zoom velocity. A
        /// geographic site returns from the camera's geographic point at its current distance.
        /// Otherwise the climb aims at the lesser of 0.98 of the inner band and the overview
        /// distance, but never below the current distance.
        /// </summary>
        public void ReturnToGlobe()
        {
            if (Current != Mode.Site || travel != Travel.None && travel != Travel.Landing && travel != Travel.Arrival) return;
            GlobeData.Project project = Globe.Data.FileProjectById(SiteProject);
            if (project == null) return;
            EndLighterLoad();
            if (arrival != null)
            {
                arrival.HandOver();
                arrival = null;
            }
            GlobeInput.Interrupt();
            returnFrame = GlobeMath.OverviewFrame(project, Globe.Data.projects, GlobeInput.Aspect, GlobeInput.ViewportWidth, GlobeInput.ViewportHeight);
            SiteCameraController controller = bootstrap.CameraController;
            controller.enabled = false;
            bootstrap.Controller?.SetMoveHeld(false, false);
            startPitch = controller.Pitch;
            startYaw = controller.Yaw;
            startTarget = controller.Target;
            if (travel != Travel.Landing)
                logVelocity = 0d;
            logDistance = Math.Log(controller.Distance);
            targetProject = SiteProject;
            if (geographicSite)
            {
                var (x, z) = SiteFrame.FromUnity(controller.Target);
                GlobeData.LatLon center = Globe.Data.travel[SiteProject].center;
                var (lat, lon) = LocalToGeo(x, z, center.lat, center.lon);
                returnView = (lat, lon, controller.Yaw);
                logTarget = logDistance;
            }
            else
            {
                returnView = null;
                logTarget = Math.Log(Math.Max(controller.Distance, Math.Min(ReturnBand().Inner * 0.98, returnFrame.meters)));
            }
            elapsed = 0f;
            entering = false;
            travel = Travel.LocalOut;
            coverInward = false;
            Cover.Begin();
            Surfaces.SetView(SurfaceScope.Travel);
        }

        /// <summary>
        /// A geographic return measures the band around the recorded view, and a normal one around
        /// the site centre.
        /// </summary>
        private (double Outer, double Inner) ReturnBand()
        {
            return returnView is { } view ? Band(view.Lat, view.Lon, view.Heading) : Band(0d, 0d, 0f);
        }

        /// <summary>
        /// Lands again from the climb. A geographic site keeps the camera's target, pitch and
        /// current zoom target, while a normal site aims at the landing framing. The wheel factor
        /// scales the target, clamped between 26 m and RadiusToMeters(5.2).
        /// </summary>
        private void Reland(float factor)
        {
            Cover.Cancel();
            SiteCameraController controller = bootstrap.CameraController;
            var framing = geographicSite ? Framing() : LandingFraming();
            startPitch = controller.Pitch;
            startYaw = controller.Yaw;
            startTarget = controller.Target;
            landingTarget = geographicSite ? controller.Target : framing.Target;
            landingPitch = geographicSite ? controller.Pitch : framing.Pitch;
            landingYaw = 0f;
            groundLanding = false;
            if (!geographicSite)
                logTarget = Math.Log(framing.Distance);
            logTarget = Math.Log(Math.Clamp(Math.Exp(logTarget) * factor, 26d, GlobeMath.RadiusToMeters(5.2f)));
            elapsed = 0f;
            travel = Travel.Landing;
            Surfaces.SetView(SurfaceScope.Site);
        }

        /// <summary>
        /// Only upward wheel values count. The factor is one minus the scroll times 0.1, clamped to
        /// ±0.24. A scroll of 1 gives 0.9, and a scroll of 120 gives 0.76.
        /// </summary>
        private bool InwardWheel(out float factor)
        {
            factor = 1f;
            Mouse mouse = Mouse.current;
            if (mouse == null || Interface.DialogOpen || Interface.PointerOverInterface(true)) return false;
            float scroll = mouse.scroll.ReadValue().y;
            if (scroll <= 0.0001f) return false;
            factor = 1f + Mathf.Clamp(-scroll * LongFrameMs * 0.001f, -0.24f, 0.24f);
            return true;
        }

        /// <summary>
        /// Drops travel and cover at once and shows the globe, with no animation.
        /// </summary>
        public void ShowPlanetForCapture()
        {
            travel = Travel.None;
            Cover.Cancel();
            ShowGlobe();
        }

        /// <summary>
        /// With a frame, the globe turns and zooms to it. The location label depends on whether the
        /// frame is within 1% of the controller's frame distance. Without one, the default start
        /// view is restored.
        /// </summary>
        public void CaptureView(GlobeMath.Frame? frame = null)
        {
            GlobeInput.Interrupt();
            if (frame is { } shot)
            {
                Globe.Orientation = GlobeMath.DestinationOrientation(shot.lat, shot.lon, 0f);
                GlobeInput.SetMeters(shot.meters);
                bootstrap.Interface?.SetLocation(shot.meters <= GlobeInput.StateFrame().meters * 1.01 ? "Hawaiʻi" : "Orbit");
                return;
            }
            GlobeData.LatLon center = Globe.Data.ProjectById(Globe.Data.defaultProject).center;
            Globe.Orientation = GlobeMath.FromUnitVectors(GlobeMath.LatLonToSphere(center.lat, center.lon, 1d).normalized, Vector3.forward);
            GlobeInput.StartView();
        }

        private (Vector3 Target, float Distance, float MaxDistance, float Pitch) Framing()
        {
            var framing = bootstrap.Framing;
            return (framing.Target, framing.Distance, framing.MaxDistance, framing.Pitch);
        }

        /// <summary>
        /// -arrival off disables the ground end. A broken ground end is logged and the plain
        /// landing runs.
        /// </summary>
        private SiteArrival.GroundEnd? GroundEnd()
        {
            if (LaunchArguments.Value("-arrival") == "off") return null;
            try
            {
                return SiteArrival.LoadGroundEnd(bootstrap.MapId);
            }
            catch (Exception error)
            {
                Debug.LogError("Landing: the ground end for " + bootstrap.siteId + " is broken, so the plain landing runs: " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Under a cloud ceiling, the landing distance is shortened so the camera stays below the
        /// cloud. Target, pitch and the distance limit are kept.
        /// </summary>
        private (Vector3 Target, float Distance, float MaxDistance, float Pitch) LandingFraming()
        {
            var framing = Framing();
            SiteLighting lighting = bootstrap.Lighting;
            float? arrivalCeiling = lighting?.ArrivalCeiling;
            if (arrivalCeiling == null) return framing;
            float ceiling = arrivalCeiling.Value;
            float distance = SiteCameraFraming.DistanceUnder(framing.Target.y, framing.Distance, framing.Pitch, ceiling);
            if (distance < framing.Distance)
                Debug.Log($"Landing: under the cloud (cover {lighting.WeatherCover:0.00}, ceiling {ceiling:0} m): the landing ends "
                    + $"{distance * Mathf.Sin(framing.Pitch):0} m above its target at {distance:0} m, not {framing.Distance:0} m.");
            return (framing.Target, distance, framing.MaxDistance, framing.Pitch);
        }

        /// <summary>
        /// Half extents are measured from the focus to the nearest regional box edge on each axis.
        /// An exact (0, 0) focus means the place centre. The fit distance keeps the view inside
        /// those extents for this heading and aspect with a 1.15 margin. The outer edge is capped
        /// by Handoff, and the inner edge is 0.55 of the outer.
        /// </summary>
        private (double Outer, double Inner) Band(double focusLat, double focusLon, float heading)
        {
            GlobeData.Travel place = Globe.Data.travel[targetProject ?? SiteProject];
            GlobeData.Bbox box = place.regionalBbox;
            Vector2 southWest = GeoToLocal(box.south, box.west, place.center.lat, place.center.lon);
            Vector2 northEast = GeoToLocal(box.north, box.east, place.center.lat, place.center.lon);
            Vector2 focus = focusLat == 0d && focusLon == 0d
                ? Vector2.zero
                : GeoToLocal(focusLat, focusLon, place.center.lat, place.center.lon);
            double west = southWest.x - focus.x;
            double east = northEast.x - focus.x;
            double north = northEast.y - focus.y;
            double south = southWest.y - focus.y;
            double halfWidth = Math.Min(-west, east);
            double halfDepth = Math.Min(-north, south);
            double tan = Math.Tan(0.3665191429188092);
            double cos = Math.Abs(Math.Cos(heading));
            double sin = Math.Abs(Math.Sin(heading));
            double aspect = GlobeInput.Aspect;
            double fit = Math.Min(halfWidth / (tan * (aspect * cos + sin)), halfDepth / (tan * (aspect * sin + cos))) / 1.15;
            double outer = Math.Min(Handoff, fit);
            return (outer, outer * 0.55);
        }

        /// <summary>
        /// 1 at or inside the inner edge and 0 at or beyond the outer, with a smooth curve in
        /// between.
        /// </summary>
        private static float LocalWeight(double meters, (double Outer, double Inner) band)
        {
            return 1f - GlobeMath.Smoothstep(0f, 1f, (float)((meters - band.Inner) / (band.Outer - band.Inner)));
        }

        /// <summary>
        /// Flat local conversion with a fixed meters-per-degree factor. Longitude is scaled by the
        /// reference latitude's cosine, and z grows southward. GeoToLocal is its inverse.
        /// </summary>
        private static (double Lat, double Lon) LocalToGeo(double x, double z, double lat0, double lon0)
        {
            return (lat0 - z / 111320d, lon0 + x / (111320d * Math.Cos(lat0 * Math.PI / 180d)));
        }

        private static Vector2 GeoToLocal(double lat, double lon, double lat0, double lon0)
        {
            return new Vector2((float)((lon - lon0) * 111320d * Math.Cos(lat0 * Math.PI / 180d)), (float)((lat0 - lat) * 111320d));
        }

        #endregion

        #region project ops

        public int StartOvers { get; private set; }

        public StartOverResult LastStartOver { get; private set; }

        /// <summary>
        /// Requires a playable project and a server capability "worldStartOver" that is a JSON
        /// true. Any other type or a missing value gives false.
        /// </summary>
        public bool StartOverOffered(string projectId)
        {
            if (projectId == null || Globe.Data.PlayableById(projectId)?.playable != true) return false;
            return Torlavex.Net.LastCapabilities.Of(bootstrap.AuthorityConfigForChecks().BaseUrl)
                    ?["worldStartOver"] is JValue field
                && field.Type == JTokenType.Boolean && (bool)field;
        }

        /// <summary>
        /// Asked only on the globe with a site HUD. The server call carries the HUD's request id,
        /// and the result goes to StartedOverAsync.
        /// </summary>
        public void AskStartOver(string projectId)
        {
            Torlavex.UI.Hud hud = bootstrap.Interface;
            if (hud == null || Current != Mode.Globe || !StartOverOffered(projectId)) return;
            var client = new AuthorityClient(bootstrap.AuthorityConfigFor(projectId), null);
            hud.AskStartOver(SiteName(projectId) ?? projectId,
                (requestId, cancel) => client.StartOverAsync(projectId, cancel, requestId),
                result => StartedOverAsync(projectId, client.WorldNamespace, result),
                SurfaceScope.Planet);
        }

        public int TutorialResets { get; private set; }

        /// <summary>
        /// Offered only when tutorials are open and the tutorial is available with its own site.
        /// </summary>
        public bool TutorialResetOffered(string tutorialId)
        {
            if (!TutorialGate.Open)
                return false;
            TutorialInfo tutorial = TutorialCatalog.Find(tutorialId);
            return tutorial is {Available: true, OwnSite: true};
        }

        public void AskTutorialReset(string tutorialId)
        {
            var hud = bootstrap.Interface;
            if (hud == null || Current != Mode.Globe || !TutorialResetOffered(tutorialId)) return;
            TutorialInfo tutorial = TutorialCatalog.Find(tutorialId);
            hud.AskTutorialReset(tutorial.Title, () => ResetTutorial(tutorial.Id), SurfaceScope.Planet);
        }

        /// <summary>
        /// Marks the restart and forgets the saved records, then refreshes the tutorial list.
        /// </summary>
        private void ResetTutorial(string tutorialId)
        {
            bool markedRestart = TutorialProgress.MarkRestart(tutorialId);
            int forgotten = TutorialProgress.Forget(tutorialId);
            Debug.Log($"Tutorials: {tutorialId} restarts at the next visit (Reset on its row; {(markedRestart ? "marked" : "not marked")}, {forgotten} record(s) forgotten).");
            TutorialResets++;
            Interface.RefreshTutorials();
        }

        /// <summary>
        /// Waits until a running switch and build finish, and skips the question if a new entry
        /// began meanwhile.
        /// </summary>
        private IEnumerator AskStartOverAfterRestore(string projectId)
        {
            while (switching != null || bootstrap.Building) yield return null;
            if (!entering) AskStartOver(projectId);
        }

        /// <summary>
        /// The load marker is forgotten before the device clears the old world. LastStartOver and
        /// the count change only when that succeeds, and a failure is logged.
        /// </summary>
        private async Task StartedOverAsync(string projectId, string world, StartOverResult result)
        {
            Debug.Log($"Start over: {projectId} is at generation {result.Generation}, edit {result.EditRevision}; backup {result.BackupId} kept until {result.KeptUntil}{(result.Replayed ? " (the server's receipt)" : "")}.");
            try
            {
                LoadMarker.Forget(projectId);
                Interface.RefreshLoadNote();
                await bootstrap.WorldStartedOverAsync(projectId, world);
                LastStartOver = result; StartOvers++;
            }
            catch (Exception error)
            {
                Debug.LogError($"Start over: {projectId}'s world started over on the server, but the device could not forget the old one."); Debug.LogException(error);
            }
        }

        /// <summary>
        /// An entry with no server or world saved matches any server or world.
        /// </summary>
        public bool MarkerHere(LoadMarker.Entry found) =>
            found is {Site: not null}
            && (found.Server == null || found.Server == bootstrap.Server?.Server)
            && (found.World == null || found.World == bootstrap.AuthorityConfigFor(found.Site).WorldNamespace);

        /// <summary>
        /// Lowers quality and the render scale before entering. If Enter did not start an entry to
        /// this project, the lighter load is undone at once.
        /// </summary>
        public void EnterLighter(string projectId)
        {
            if (Current != Mode.Globe) return;
            LighterLoad = true;
            AutoQuality.StartAtLastRung("a lighter load");
            RenderSizeSetting.SetVisitScale(LighterRenderScale);
            Enter(projectId);
            if (!entering || targetProject != projectId) EndLighterLoad();
        }

        public bool LighterLoad { get; private set; }

        /// <summary>
        /// Called when an entry is cancelled and when leaving a site.
        /// </summary>
        private void EndLighterLoad()
        {
            if (!LighterLoad) return;
            LighterLoad = false;
            RenderSizeSetting.SetVisitScale(1f);
        }

        #endregion

        /// <summary>
        /// Starts as Site until Attach sets it.
        /// </summary>
        public Mode Current { get; private set; } = Mode.Site;

        /// <summary>
        /// Runs the bootstrap's switch steps, flattening nested enumerators with a stack so the
        /// inner steps run in place. An exception clears the switch and fails the entry: pack
        /// errors become PackFailed, authority errors keep their problem and status, and anything
        /// else becomes BuildFailed. The built site is hidden until the handoff shows it. The HUD
        /// is wired and any pending problem is presented.
        /// </summary>
        private IEnumerator SwitchSite(string id)
        {
            StartupTimeline.Mark("site switch to " + id + " starts");
            var steps = new Stack<IEnumerator>();
            steps.Push(bootstrap.SwitchSiteSteps(id));
            while (steps.Count > 0)
            {
                object current;
                try
                {
                    bool moved;
                    using (PerfMarkers.Step(steps.Peek()).Auto())
                        moved = steps.Peek().MoveNext();
                    if (!moved)
                    {
                        steps.Pop();
                        continue;
                    }
                    current = steps.Peek().Current;
                }
                catch (Exception error)
                {
                    switching = null;
                    LoadingStatus.Clear();
                    Debug.LogException(error);
                    SiteProblem problem = error is PackException ? SiteProblem.PackFailed
                        : error is AuthorityException authority ? authority.Problem : SiteProblem.BuildFailed;
                    FailEntry(problem, error.Message, null, (error as AuthorityException)?.Status ?? 0);
                    yield break;
                }
                if (current is IEnumerator nested)
                {
                    steps.Push(nested);
                    continue;
                }
                yield return current;
            }
            StartupTimeline.Mark("site switch to " + id + " built");
            using (PerfMarkers.Load("HideBuiltSite").Auto())
                bootstrap.WorldRoot.gameObject.SetActive(false);
            if (bootstrap.CameraController != null)
                bootstrap.CameraController.enabled = false;
            // Reapplied on the globe after the switch.
            if (Current == Mode.Globe)
                GlobeRendering();
            WireSiteInterface();
            switching = null;
            PresentProblem();
        }

        /// <summary>
        /// A background thread wakes every 1 ms and sums every gap longer than 1/50 s as stopped
        /// time. TotalMs reads that sum from any thread.
        /// </summary>
        private static class WorldStops
        {
            private static long stoppedTicks;
            private static int generation;
            public static double TotalMs { get { return System.Threading.Interlocked.Read(ref stoppedTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency; } }

            /// <summary>
            /// Each Start raises the generation, so an older watcher sees a different value and
            /// exits. Stop does the same without starting a new one.
            /// </summary>
            public static void Start()
            {
                int mine = System.Threading.Interlocked.Increment(ref generation);
                new System.Threading.Thread(() => Watch(mine))
                    { IsBackground = true, Name = "World stops", Priority = System.Threading.ThreadPriority.AboveNormal }.Start();
            }

            public static void Stop() { System.Threading.Interlocked.Increment(ref generation); }

            private static readonly long Threshold = System.Diagnostics.Stopwatch.Frequency / 50;

            private static void Watch(int mine)
            {
                long at = System.Diagnostics.Stopwatch.GetTimestamp();
                while (System.Threading.Volatile.Read(ref generation) == mine)
                {
                    System.Threading.Thread.Sleep(1);
                    long now = System.Diagnostics.Stopwatch.GetTimestamp();
                    if (now - at > Threshold) System.Threading.Interlocked.Add(ref stoppedTicks, now - at);
                    at = now;
                }
            }
        }

        /// <summary>
        /// State for one problem dialog. Retry, start-over and saved-world recovery are filled in
        /// only when offered.
        /// </summary>
        private sealed class OpenProblem
        {
            public string Title;
            public string Detail;
            public SiteProblemText Text;
            public Action Retry;
            public Action StartOver;
            public SavedWorldRecovery SavedWorlds;
        }

        public enum Mode
        {
            Globe = 0,
            Site = 1,
        }

        /// <summary>
        /// Entry runs Flight or Geographic, then Warmup, Photo, and Landing or Arrival. Return runs
        /// LocalOut, FadeOut, then GlobeOut.
        /// </summary>
        private enum Travel
        {
            None = 0,
            Flight = 1,
            Geographic = 2,
            Warmup = 3,
            Photo = 4,
            Landing = 5,
            Arrival = 6,
            LocalOut = 7,
            FadeOut = 8,
            GlobeOut = 9,
        }

        public enum TravelRejectReason
        {
            NoPlayableProject = 0,
            PlanetaryViewBusy = 1,
        }
    }
}
