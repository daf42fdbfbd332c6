/*
 * Connects one planting site to its host. Attach adds the controller to the host's game object,
 * then wires camera hooks, overlay callbacks and snapshot preparation steps, and OnDestroy removes
 * them again. Bind subscribes to a world session's status, snapshot, resolution and progression
 * events. Each confirmed world goes to the jobs tracker and is then rebuilt into the overlay,
 * using pending action ids and a prediction context, before the overlay's shown world reaches the
 * view. Problems and action-box text share one sequence counter and timestamp, so listeners can
 * notice a repeat of the same text. Attach must run before anything that reads Site, Session or
 * View, because those go through the host it stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.Touch;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    [DefaultExecutionOrder(50)]
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        private const float MoveNudgeMeters = 0.3f;
        /// <summary>
        /// Set only by Attach. Site, Session and View all read through it, so they throw if used
        /// before Attach.
        /// </summary>
        private ISiteHost bootstrap;
        private CellLocator locator;
        private IFieldCamera fieldCamera;
        private ISiteCamera cameraController;
        private bool walksReleasedAtStart;
        public Func<JObject, JObject> SendFilterForTest;
        private string movingPlantId;
        private SiteData.Cell movingCell;
        private JObject pendingMove;
        private Action<JObject> prepareStep;
        private Action<JObject> prepareShade;
        private Action<JObject> prepareGrowthXp;
        public Func<string> ProblemPlace;
        private bool connectedOnce;
        private bool wasConnected;
        /// <summary>
        /// Static, so one delegate is shared by every controller and outlives any single one.
        /// </summary>
        public static Action<JObject> Queued;
        public const string CancelledByReset = "cancelled-by-reset";
        private SiteData.Cell captureHover;
        public const float PresenceHeightMeters = 3f;
        /// <summary>
        /// Half a metre above the presence height, so the leave threshold and the enter threshold
        /// are different.
        /// </summary>
        public const float PresenceLeaveHeightMeters = 3.5f;
        private const float PresenceRefreshSeconds = 5f;
        private const float PresenceMinIntervalSeconds = 0.5f;
        private string presenceCell;
        /// <summary>
        /// Static: one setting affects hover for every controller.
        /// </summary>
        public static bool HideHover;
        private Ray lastHitRay;
        private object lastHitGround;
        private object lastHitSite;
        private (Vector2, float)? lastHit;
        private bool lastHitValid;
        private JObject postSetWorld;
        private HashSet<string> postSet;
        private (List<string>, string)? cachedRoute;
        private string cachedRouteKey;
        private string hoverBlockKey;
        private SiteData.Cell previewBlocker;
        private SiteData.Cell previewBlockerFrom;
        private SiteData.Cell previewBlockerTo;
        private object previewBlockerWorld;
        private long? previewBlockerRevision;
        private string decorItem;
        public Action DecorCatalogueRequested;
        public Func<bool> DecorCatalogueClose;
        public Func<bool> DecorLightsClose;
        public Action DecorBackLast;
        private (Vector2?, Ray)? decorPress;
        private (string, long)? decorPressItem;
        private bool decorPressSpent;
        private Vector2? decorTouchPoint;
        private Ray? decorTouchRay;
        private int decorTreeTurn;
        private int? decorAimUp;
        private int decorAimOut;
        private int decorAimYawFine;
        private bool orchidTopsSoon;
        private bool decorAimMiddle;
        private (string, long)? decorLastClick;
        private const float DecorTurnDragMeters = 0.25f;
        public const int DecorTurnStep = 15;
        public const float DecorTurnSettleSeconds = 0.4f;
        private const float EpiphyteReachMeters = 3f;
        private const float TreeRayMeters = 150f;
        private const float TreeRayStep = 3f;
        private const float TreeRayHeight = 40f;
        private const float TreeRayMinReach = 0.4f;
        public const float EpiphytePickMeters = 0.4f;
        private const double DecorEdgeMarginMeters = 0.015;
        private string lastDecorSpecies;
        public const float DecorDoublePressSeconds = 0.3f;
        private int decorPresses;
        private float decorPressAt;
        private int[] decorPressStart;
        private float decorNoteUntil;
        private const float DecorNoteSeconds = 5f;
        private JObject decorCollectWorld;
        private bool decorCollectAnswer;
        private const string DecorTurnTaken = "It would turn into another item or a trunk. Move one of them, or turn it the other way.";
        private const string DecorCarriedTaken = "It would grow into the item above its pot. Move the pot first.";
        private DecorHeightKind decorHeightKind;
        private float decorHeightAnchorY;
        private float decorHeightBefore;
        private float decorHeightPixels;
        private float decorHeightLastY;
        private bool decorHeightPointerMoved;
        private bool decorHeightPressed;
        private float decorHeightMetresPerPixel;
        private float decorHeightRescaledCm;
        private const float DecorHeightRescale = 0.01f;
        private const float DecorTiltScreenShare = 0.35f;
        private const float DecorHeightGroundPixels = 6f;
        public const int DecorHeightStep = 5;
        private const int OrchidFloorTries = 10;
        private const int OrchidLimbTopsKept = 512;
        private const int OrchidLimbTopSearches = 2;
        private const int OrchidWalksKept = 256;
        public const string OrchidNoRoom = "decor-tree-thin";
        public const string OrchidTooSmall = "decor-tree-small";
        public const string OrchidCrowded = "decor-spot-taken";
        public const string OrchidStopGround = "No lower: the plant would touch the ground";
        public const string OrchidStopTop = "No higher than 8 feet";
        public const string OrchidStopThin = "This stem is too thin here";
        public const string OrchidStopTaken = "Another orchid is in the way";
        public const string OrchidStopSmall = "No higher: this tree is too small";
        public const string OrchidStopEnd = "No higher: this stem ends here";
        public const string OrchidStopSeat = "No higher: the plant does not fit on the stem above here";
        private const float OrchidHangUnknown = 0.6f;
        private const float OrchidGroundProbeUp = 0.3f;
        private const float OrchidGroundProbeOut = 0.25f;
        private const float OrchidRoundRadius = 0.12f;
        private const float OrchidStandInTop = 0.6f;
        private IReadOnlyList<int> decorStripPending;
        private float decorTurnSendAt;
        private Dictionary<string, long> decorPlanStock;
        private string decorPlanShortOf;
        private Vector2 decorMoveFrom;
        private Vector2 decorMoveTo;
        private Ray? decorMoveRay;
        private int decorMoveTurn;
        private (long, long, int, int)? decorMoveAimed;
        private const float DecorNextGapMeters = 0.3f;
        private const float DecorNextScreenShare = 0.1f;
        private const int DecorNextAims = 24;
        public const string DecorPotMissing = "decor-pot-missing";
        private const float DecorRayMeters = 400f;
        private const float DecorTopStepMeters = 0.1f;
        private const float DecorModelPastGround = 0.15f;
        private int decorSpotStep;
        private const float OrchidApartAcross = 0.15f;
        private const int EpiphyteLowestCm = 60;
        private const int EpiphyteAimlessCm = 130;
        private const float EpiphyteApartDegrees = 55f;
        private const int EpiphyteApartCm = 60;
        private Ray treeUnderRay;
        private JObject treeUnderWorld;
        private (SiteData.Cell, string, Vector3, float)? treeUnder;
        public const float DecorHoldPadPoints = 22f;
        private DecorSnap.Snap? decorSnap;
        private (SiteData.Cell, long, long, int)? decorSnapSpot;
        private Vector2 decorSnapPointer;
        private (SiteData.Cell, long, long, Vector2)? decorSnapHeld;
        private bool decorEndsShown;
        private (string index, long serial)? decorWallEdit;
        private bool decorWallEditing;
        private (Vector2, List<Vector2>, (WallPart Part, int Index), int)? decorWallPress;
        private bool decorWallPressSpent;
        private (WallDraft, int, int) decorWallShown;
        private (WallDraft, int, (string, long)?) decorWallChecked;
        private string decorWallRefusal;
        private bool decorWallOpen;
        private (JObject world, (string index, long serial)? edit) decorWallOthersKey;
        private float decorWallHeightWheel;
        private bool decorWallHeightWheeling;
        public const float DecorWallGripPoints = 44f;
        private (WallPart Part, int Index)? decorWallFinger;
        public const float DecorWallDotSpacing = 44f;
        private bool fenceLinesOn;
        private string markedKey;
        private ActionJobs jobs;
        public const float HexNoteSeconds = 4f;
        internal Func<JObject, (string, string)?> SubmitJobOverrideForTest;
        internal const string StartRefusalNoticeKey = "job-refusal:start";
        internal const string AddEntryRefusalNoticeKey = "job-refusal:plant-add";
        private long? compostSpeedRefused;
        private const double StaleBudgetMs = 1d;
        private const double SoonStaleBudgetMs = 4d;
        private const double ShownStaleBudgetMs = 2d;
        private float nextShownRefresh;
        public const string HintKeyPrefix = "Torlavex.Hint.";
        private OrchidPress orchidPress;
        private bool orchidPressMissed;
        private Vector3? orchidMissedAt;
        private float orchidNoteUntil;
        private const float OrchidSlackPoints = 24f;
        private const float OrchidTouchSlackPoints = 40f;
        private const float OrchidAroundPoints = 48f;
        private const float OrchidNoteSeconds = 2.5f;
        public Func<int, bool> PlantPageStep;
        private static bool? ribbonsOn;
        private int brushSize;
        private JObject queueLimitWorld;
        private long? queueLimit;
        private Rect? mouseBox;
        private Rect? touchBox;
        private Vector2? mouseBoxOrigin;
        private bool cameraHintOffered;
        public Action PhotoModeToggled;
        public Action PhotoTakeRequested;
        public Action PhotoBackRequested;
        public const float DoubleClickSeconds = 0.4f;
        private const float DoubleClickPixels = 6f;
        private SelectOp lastClickOp;
        private Vector2 lastClickScreen;
        private HashSet<string> selectedBeforeClick;
        private const string SelectHexesFirst = "Select hexes first.";
        private SiteData.Cell strokeFirst;
        private int strokeTail;
        private const float StumpRayHeight = 6f;
        private Ray stumpPickRay;
        private float stumpPickEnd;
        private JObject stumpPickWorld;
        private (SiteData.Cell, JObject, Vector2)? stumpPick;
        public Func<bool> FieldTapTaken;
        private string hoverThingKey;
        public Func<Vector2, SiteData.Cell, bool> HexMenu;
        private Dictionary<string, SiteData.MappedCanopy> canopiesById;
        private bool centreHeld;
        private SelectOp? touchPaintOp;
        private SelectOp? mouseStrokeOp;
        private int verbBrushSize;
        private Verb? strokeVerb;
        private bool strokeCentered;
        private bool strokeForce;
        private (int, JObject, string, string, long, RazeGain?) razeEffectCache;
        public static bool? FenceAroundOpenForTest;
        public const int MaxFencePaths = 8;
        public const double PlanBudgetMs = 3d;
        private bool planComplete;
        private double planSpentMs;
        private long planStarted;
        private JObject memoWorld;
        /// <summary>
        /// Static counters, added up across all controllers rather than per instance.
        /// </summary>
        public static long PlanBuilds;
        public static long PlanMemoClears;
        private string collectMemoFilter;
        private const float WildCollectSeconds = 1f;
        private (List<string>, List<(string, string)>, List<string>, bool, string) fenceTopo;
        private SiteData fenceTopoSite;
        private ulong plantMemoFences;
        private List<SiteData.Cell> selectionCells;
        private HashSet<string> ring;
        private JObject fenceStampWorld;
        private ulong fenceStamp;
        private PlantClicks plantClicks;
        public const float SoftNoHz = 233f;
        public const float SoftNoSeconds = 0.09f;
        private bool releaseWalksAtStart;
        private const string OnlyPlantedTrees = "Only trees you planted can move.";
        public const string GroundCoverStays = "Ground cover spreads over its hex, so it can’t be moved.";
        public const string RootedOnTrunk = "This tree took root on a fallen trunk, so it stays there.";
        private bool pathPendingBlocked;
        public const float HintShowSeconds = 7f;
        /// <summary>
        /// Static, so it applies to every controller.
        /// </summary>
        public static bool HintsAlways;
        private string followedId;
        public const float ListFollowDistance = 12f;
        private bool followEndedBound;
        private FocusTarget captureHoverThing;
        public const string ClickShooLabel = "Click on hex to shoo pests";
        internal const string AccountSettingsFailureKey = "account-settings";
        internal const string AccountSettingsLoadFailureMessage = "Your settings could not load; defaults are in use. Reconnect to try again, or adjust them in Settings.";
        private bool settingsRequested;
        private string settingsOwner;
        private int settingsEpoch;
        private bool toolCardsResetPending;
        private int toolCardsResetGen;
        private bool toolCardsFlushing;
        private bool toolCardsFlushPaused;
        private int settingsWrites;
        internal Func<string, JObject, Task<JObject>> SettingsRequestOverrideForTest;
        public const string RazeSkipConfirmationLabel = "Skip confirmation";
        public const string CollectAllLabel = "Collect all seeds";
        private ShortcutMap shortcuts;
        public Func<ShortcutContext?> InterfaceShortcutContext;
        public Func<bool> InterfaceWayOut;
        public Func<bool> InterfaceBack;
        public Func<string> InterfaceBackSurface;
        private static ShortcutMap declared;
        private ShownJob shownJob;
        private JToken stallsMaterials;
        private JObject stallsWorld;
        private bool stallsAny;
        public const long RazeDueBeforeMs = 3000L;
        public const long RazeDueAfterMs = 1500L;
        public const long FallPrefetchMs = 2500L;
        private int timelapseYaw;
        private (string, long)? timelapsePlacedKey;
        private JObject timelapseRefusalWorld;
        private string timelapseCameraRefusal;
        private Vector2? timelapseTestAim;
        private bool timelapseTestPress;
        private JObject tutorialWorld;
        private Tutorial tutorialNow;
        private const float PauseRetrySeconds = 5f;
        private bool pauseAsked;
        private bool pauseWanted;
        /// <summary>
        /// Volatile, so a read on any thread sees the latest write and is not served from a cached
        /// value.
        /// </summary>
        private volatile bool worldTimeStands;

        /// <summary>
        /// Returns null when no camera was given or the camera reports it is no longer alive.
        /// Callers must check for null even after Attach supplied a camera.
        /// </summary>
        public IFieldCamera FieldCamera
        {
            get
            {
                var camera = fieldCamera;
                if (camera == null || !camera.Alive)
                {
                    return null;
                }
                return fieldCamera;
            }
        }

        /// <summary>
        /// Same liveness rule as FieldCamera, under the name used for view work.
        /// </summary>
        private IFieldCamera viewCamera => FieldCamera;

        public SiteData Site => bootstrap.Site;

        public SpeciesCatalog Catalog { get; private set; }

        public PlantEcology Ecology { get; private set; }

        public MessageLog Messages { get; private set; }

        public WorldSession Session => bootstrap.Session;

        public IWorldView View => bootstrap.View;

        /// <summary>
        /// The shown world as the view holds it, with predictions overlaid. It is null when the
        /// host has no view. Compare ConfirmedWorld, which holds only server-confirmed state.
        /// </summary>
        public JObject World => bootstrap.View?.World;

        /// <summary>
        /// Prefers the overlay's copy of the last confirmed world. It falls back to the session's
        /// world before the overlay holds one.
        /// </summary>
        public JObject ConfirmedWorld => overlay.Confirmed ?? Session?.World;

        /// <summary>
        /// Passes straight through to the overlay; pinning rules are the overlay's own.
        /// </summary>
        public void PinOverlay(JObject world)
        {
            overlay.Pin(world);
        }

        public void UnpinOverlay(JObject world)
        {
            overlay.Unpin(world);
        }

        public WorldOverlay Overlay => overlay;

        /// <summary>
        /// Builds a what-if plant intent with random placement and asks Prediction whether it would
        /// be refused. It checks against World, which is the shown world with predicted changes,
        /// not the confirmed one. The result is whatever PlantRefusal returns, or the literal "no
        /// world" before any world exists.
        /// </summary>
        public string PlantRefusalAt(string hex, string species)
        {
            if (World != null)
            {
                return Prediction.PlantRefusal(World, new JObject
                {
                    ["type"] = "plant",
                    ["cell"] = hex,
                    ["species"] = species,
                    ["placement"] = "random"
                }, PredictionContext());
            }
            return "no world";
        }

        /// <summary>
        /// Builds the context each time it is called. ReservedSeeds is null until jobs exist, so
        /// predictions made then count no reserved seeds.
        /// </summary>
        private Prediction.Context PredictionContext()
        {
            // Read once so the reserved-seed lambda always asks about the moment the context was
            // built, even if it runs later. NowMs is taken separately from bootstrap.ServerNow.
            long now = ServerNowMs;
            return new Prediction.Context
            {
                Site = Site,
                Catalog = Catalog,
                Locator = locator,
                NowMs = bootstrap.ServerNow,
                ReservedSeeds = jobs == null ? null : new Func<string, long>(species => jobs.Reserved(species, now))
            };
        }

        /// <summary>
        /// Order matters here. Time-stand state is synced first. Jobs then see the new world and
        /// the current pending ids, so the context built for the rebuild reads reservations that
        /// already reflect this world. The overlay is rebuilt next, and only then is the result
        /// pushed to the view.
        /// </summary>
        public void ShowConfirmed(JObject world)
        {
            // The using block scopes the profiler marker to the whole update, including ShowWorld.
            using (PerfMarkers.ShowConfirmed.Auto())
            {
                SyncWorldTimeStands(world);
                // PendingIds is lazy, so it is read fresh here and again at the rebuild. Jobs get
                // a set; the overlay gets the sequence.
                jobs?.Confirmed(world, PendingIds().ToHashSet());
                // A one-shot step. It waits until jobs exist, so a world confirmed before then
                // does not use it up. The flag is set before the call, so the release never runs
                // twice, even if it throws.
                if (!walksReleasedAtStart && jobs != null)
                {
                    walksReleasedAtStart = true;
                    ReleaseWalksAtStart();
                }
                overlay.Rebuild(world, PendingIds(), PredictionContext());
                // Records which jobs version this rebuild reflected, or -1 when there are no jobs.
                overlayJobsVersion = jobs?.Version ?? -1;
                ShowWorld();
            }
        }

        /// <summary>
        /// A lazy projection of each pending action's "id" field. It is empty when there is no
        /// session.
        /// </summary>
        private IEnumerable<string> PendingIds()
        {
            return Session?.Pending.Select(pending => (string)pending["id"]) ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Does nothing until both a view and a shown world exist. The provisional part travels
        /// with the shown world, so the view can tell predicted state apart.
        /// </summary>
        private void ShowWorld()
        {
            if (View == null || overlay.Shown == null)
            {
                return;
            }
            View.ShowWorld(overlay.Shown, overlay.Provisional);
        }

        /// <summary>
        /// Null when there is no world, or when "seedBank" is missing or is not a JSON object.
        /// </summary>
        public JObject SeedBank => World?["seedBank"] as JObject;

        public JObject Capabilities => Session?.Capabilities;

        public JObject KnownCapabilities => KnownCapabilitiesOf(Session);

        /// <summary>
        /// Static and null-tolerant fallback chain: the live session's capabilities, then the
        /// client's health-check capabilities, then the last ones remembered for the client's base
        /// URL. With a null session it ends at LastCapabilities.Of(null).
        /// </summary>
        internal static JObject KnownCapabilitiesOf(WorldSession session)
        {
            return session?.Capabilities
                ?? session?.Client?.HealthCapabilities
                ?? LastCapabilities.Of(session?.Client?.BaseUrl);
        }

        public Tool Tool { get; private set; }

        public FenceMode FenceMode { get; private set; }

        public SiteData.Cell FenceAnchor { get; private set; }

        public SiteData.Cell SelectedCell { get; private set; }

        public SiteData.Cell HoveredCell { get; private set; }

        public string SelectedResidentId { get; private set; }

        public bool ShiftHeld { get; private set; }

        public bool MoveHeld { get; private set; }

        public bool SoundOn { get; set; }

        /// <summary>
        /// True only with the Raze tool selected, and then when Shift is held or the
        /// skip-confirmation setting is on.
        /// </summary>
        public bool ForceRaze => (ShiftHeld || RazeSkipsConfirmation) && Tool == Tool.Raze;

        public bool TouchLayout { get; set; }

        public TouchStick Stick => cameraController?.Stick;

        /// <summary>
        /// Centred planting follows Shift or the on-screen centre hold; either one is enough.
        /// </summary>
        private bool CenteredPlanting => ShiftHeld || centreHeld;

        private bool FenceLine => ShiftHeld;

        public Vector2? HoverPoint { get; private set; }

        public bool HoverOpen { get; private set; }

        /// <summary>
        /// True only when a dialog is open and does not let input through at this screen point.
        /// </summary>
        public bool DialogBlocksAt(Vector2 screen)
        {
            return DialogOpen() && !DialogPassesAt(screen);
        }

        public event Action Changed;
        public event Action<string> Toasted;
        public event Action<string> ToolUsed;
        public event Action<JobVerb, int> JobStarted;
        public event Action<int> FencedAround;
        public event Action<float, float> ToneRequested;
        public event Action DiagnosticsToggled;
        public event Action DevPanelToggled;
        public event Action<string> DevResult;
        public event Action<string, bool, string> DevResolved;

        public PestNews PestNews => pestNews;

        public string DevPendingId { get; private set; }

        public (string, bool)? LastDevOutcome { get; private set; }

        public string RestartPendingId { get; private set; }

        public string FieldOpenPendingId { get; set; }

        public (string, bool, string)? LastFieldOpenOutcome { get; private set; }

        public (string, bool)? LastRestartOutcome { get; private set; }

        /// <summary>
        /// Wraps a plain Unity camera in the field-camera interface and uses the main overload.
        /// </summary>
        public static SiteController Attach(ISiteHost bootstrap, Camera camera)
        {
            return Attach(bootstrap, new UnityFieldCamera(camera));
        }

        /// <summary>
        /// Unity components take no constructor arguments, so the controller is added first and its
        /// fields are set afterwards. Unity runs Awake inside AddComponent, before any of these
        /// assignments.
        /// </summary>
        public static SiteController Attach(ISiteHost bootstrap, IFieldCamera camera)
        {
            var controller = bootstrap.gameObject.AddComponent<SiteController>();
            controller.bootstrap = bootstrap;
            controller.fieldCamera = camera;
            controller.SoundOn = SoundSetting.StartsOn;
            // Mirrors the starting sound setting into the static Tones switch, so both begin in
            // agreement.
            Tones.SoundOn = controller.SoundOn;
            controller.cameraController = bootstrap.CameraController;
            // The locator and species catalog are built from the host's site once, at attach time.
            controller.locator = CellLocator.For(bootstrap.Site);
            controller.Catalog = new SpeciesCatalog(bootstrap.Site);
            // Reuses the view's ecology when a view supplies one, so both read the same instance.
            // Otherwise a new one is built from the site.
            controller.Ecology = bootstrap.View?.Ecology ?? new PlantEcology(bootstrap.Site);
            controller.Messages = new MessageLog(BuildInfo.Branch);
            controller.WatchForStatusMessages();
            // pestNews must already exist here, because its Forget method is bound before any
            // session is bound.
            controller.Messages.Cleared += controller.pestNews.Forget;
            // Removed again in OnDestroy, which also flushes. Messages are flushed whether the app
            // quits or the controller is destroyed first.
            Application.quitting += controller.FlushMessages;

            // Plain assignments replace any delegate already set on the camera controller.
            // TreeDragged is an event added with +=, and OnDestroy removes it.
            var cameraHooks = bootstrap.CameraController;
            cameraHooks.PointerBlocked = controller.CameraPointerBlocked;
            cameraHooks.InterfaceScale = controller.CameraInterfaceScale;
            cameraHooks.KeysBlocked = controller.CameraKeysBlocked;
            cameraHooks.KeyHeld = controller.CameraKeyHeld;
            cameraHooks.MovingTree = controller.CameraMovingTree;
            cameraHooks.FingerTakenAt = controller.DecorWallTakesFinger;
            cameraHooks.SpaceAllowed = controller.CameraSpaceAllowed;
            FlightControls.TouchLayout = controller.FlightTouchLayout;
            cameraHooks.FreeFlight = FreeFlightOn;
            cameraHooks.Problem = controller.ReportProblem;
            cameraHooks.SelectedCellCenter = controller.SelectedCellCenterPoint;
            cameraHooks.StandFree = controller.StandFree;
            cameraHooks.HexRadius = FieldHooks.HexRadius(bootstrap.Site);
            cameraHooks.ScreenPointBlocked = controller.CameraScreenPointBlocked;
            cameraHooks.StickAllowed = controller.CameraStickAllowed;
            cameraHooks.StickEveryHeight = controller.CameraStickEveryHeight;
            cameraHooks.StickHidden = controller.CameraStickHidden;
            cameraHooks.StickHoldsAt = controller.DecorHoldsAt;
            cameraHooks.DoubleTapZooms = controller.CameraDoubleTapZooms;
            cameraHooks.ScrollBlocked = controller.CameraScrollBlocked;
            cameraHooks.HexCenterAt = controller.CameraHexCenterAt;
            cameraHooks.TreeDragged += controller.DragTreeTo;

            // Kept in fields so OnDestroy removes exactly the delegate instances that were added
            // here.
            controller.prepareStep = controller.PrepareStep;
            controller.prepareShade = controller.PrepareShade;
            controller.prepareGrowthXp = controller.PrepareGrowthXp;
            // The overlay gets job, walk, reservation and pinning callbacks into this controller
            // before it ever rebuilds.
            controller.overlay.Enabled = PredictionsEnabled;
            controller.overlay.JobItems = controller.OverlayJobItems;
            controller.overlay.WalkRun = controller.OverlayWalkRun;
            controller.overlay.ReservedSeedsAt = controller.OverlayReservedSeedsAt;
            controller.overlay.PinWorld = controller.OverlayPinWorld;
            // Registered under the names "interface", "shade" and "growth xp". OnDestroy removes
            // each of them.
            SnapshotPreparation.Add("interface", controller.prepareStep);
            SnapshotPreparation.Add("shade", controller.prepareShade);
            SnapshotPreparation.Add("growth xp", controller.prepareGrowthXp);
            return controller;
        }

        /// <summary>
        /// Hands the world to GrowthXpPlants.Keep when a snapshot is prepared.
        /// </summary>
        private void PrepareGrowthXp(JObject world)
        {
            GrowthXpPlants.Keep(world);
        }

        /// <summary>
        /// Each step is guarded, so teardown works even if Attach never finished. Removing a
        /// handler that was never added, such as FollowEnded, is harmless in C#. The quitting
        /// handler is removed before the final flush, so this controller is not flushed again at
        /// quit.
        /// </summary>
        private void OnDestroy()
        {
            if (cameraController != null)
            {
                cameraController.TreeDragged -= DragTreeTo;
                cameraController.FollowEnded -= FollowEndedBy;
            }
            if (prepareStep != null)
            {
                SnapshotPreparation.Remove(prepareStep);
            }
            if (prepareShade != null)
            {
                SnapshotPreparation.Remove(prepareShade);
            }
            if (prepareGrowthXp != null)
            {
                SnapshotPreparation.Remove(prepareGrowthXp);
            }
            ClearJobRefusalNotices(null);
            ClearAccountSettingsNotice();
            Application.quitting -= FlushMessages;
            FlushMessages();
        }

        private void FlushMessages()
        {
            Messages?.Flush();
        }

        /// <summary>
        /// Subscription order sets handler order. On each resolution, OnActionResolved runs before
        /// ProgressionState.Resolved.
        /// </summary>
        public void Bind(WorldSession session)
        {
            session.ActionResolved += OnActionResolved;
            var owner = session.ProgressionOwner;
            // Progression is dropped when the session has no owner, or its owner differs from the
            // remembered one. For example, owner "a" against remembered "b" forgets it, so one
            // account's progress is never shown for another.
            if (owner == null || owner != ProgressionState.Owner)
            {
                ProgressionState.Forget();
            }
            ResetSettingsForOwner(owner);
            session.ListenForProgression(record => ProgressionState.Apply(record, session.ProgressionOwner));
            session.ActionResolved += ProgressionState.Resolved;
            // Progression intents go through this controller's Submit, so they follow the same
            // path as player actions.
            ProgressionState.Submit = intent => Submit(intent, null, false);
            session.StatusChanged += OnStatus;
            session.SnapshotChanged += OnSnapshot;
            // Reports at once when the session is already reconnecting at bind time, instead of
            // waiting for a status change.
            if (session.Reconnecting)
            {
                OnStatus("Reconnecting to the world server. You see the world as you left it. Your changes go out when the server answers.");
            }
        }

        /// <summary>
        /// Only "pouch-full" gets tutorial text, and only when the tutorial supplies some. Every
        /// other reason, and a null tutorial text, falls through to the standard wording.
        /// </summary>
        public string ProblemText(string reason)
        {
            if (reason == "pouch-full")
            {
                var text = Tutorial?.PouchFullText(World, ServerNowMs);
                if (text != null)
                {
                    return text;
                }
            }
            return GameText.Problem(reason);
        }

        /// <summary>
        /// Reports with no place attached.
        /// </summary>
        public void ReportProblem(string message)
        {
            ReportProblem(message, null);
        }

        /// <summary>
        /// The sequence rises on every report, so listeners can see a repeat even when the text is
        /// unchanged. unscaledTime keeps the timestamp true when the game's time scale is changed
        /// or zero.
        /// </summary>
        public void ReportProblem(string message, string place)
        {
            ProblemSequence++;
            LastProblemTime = Time.unscaledTime;
            LastProblem = message;
            LastProblemPlace = place;
            Toasted?.Invoke(message);
        }

        public string LastProblemPlace { get; private set; }

        /// <summary>
        /// Asks the host for the current place. It records that place against the action id only
        /// when both exist, and returns the place even when there is no id.
        /// </summary>
        private string KeepPlace(string id)
        {
            var place = ProblemPlace?.Invoke();
            if (id != null && place != null)
            {
                actionPlaces[id] = place;
            }
            return place;
        }

        /// <summary>
        /// Same bookkeeping as ReportProblem, but it clears the place and raises Changed instead of
        /// Toasted.
        /// </summary>
        public void ShowInActionBox(string text)
        {
            ProblemSequence++;
            LastProblemTime = Time.unscaledTime;
            LastProblem = text;
            LastProblemPlace = null;
            Changed?.Invoke();
        }

        /// <summary>
        /// Only entries on the "game" channel are copied; debug and other channels are ignored.
        /// </summary>
        private void WatchForStatusMessages()
        {
            Messages.Added += entry =>
            {
                if (MessageLog.Channel(entry) == "game")
                {
                    StatusMessagesForTest.Add(entry.message);
                }
            };
        }

        public string LastProblem { get; private set; }

        public int ProblemSequence { get; private set; }

        /// <summary>
        /// Goes to the "debug" channel, so WatchForStatusMessages does not copy it.
        /// </summary>
        public void DebugMessage(string message)
        {
            Messages.Add(message, "debug", null, null);
        }

        /// <summary>
        /// True unless the session has a fatal error or the message is exactly "disconnected". A
        /// null session counts as having no fatal error, so ("lost link", null) gives true and
        /// ("disconnected", null) gives false.
        /// </summary>
        internal static bool ShouldReportTemporaryDisconnect(WorldSession session, string message)
        {
            return session?.FatalError == null && message != "disconnected";
        }
    }
}
