/*
 * Declares the state the Hud MonoBehaviour keeps between frames as fields with starting values,
 * grouped by the screen feature they serve: seed pouch, coach tips, cast and dog labs, job bars,
 * sounds, music, timelapse, history charts, dialogs and more. Fields sharing a prefix such as cc,
 * cl, dogLab, sb, sk, fr5, soldera, orchard, teach or timelapse belong to the same feature. Many
 * counters, versions, frames and times start at -1, int.MinValue, negative infinity or NaN, which
 * a real count, frame number or clock reading does not produce. Members ending in ForTest or Shown
 * are public, so any caller can read what Hud last recorded or drew.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, Torlavex.Play.IFieldProjector
    {
        /// <summary>
        /// Readable by any caller, but the private setter means only Hud's own code can switch it
        /// away from its starting value of true.
        /// </summary>
        public bool SiteMode { get; private set; } = true;
        /// <summary>
        /// A public delegate field rather than a method, so another object can assign its own Func
        /// to change the text. The default lambda always returns the same fixed string.
        /// </summary>
        public Func<string> BrandLabel = () => "Zoom out to project overview";

        /// <summary>
        /// Keyed by string with the default comparer, which is ordinal and case-sensitive.
        /// imageLoads below works the same way, unlike the OrdinalIgnoreCase button maps further
        /// down.
        /// </summary>
        readonly Dictionary<string, Texture2D> images = new Dictionary<string, Texture2D>();
        bool dirty = true;
        readonly Dictionary<string, TextureLoad> imageLoads = new Dictionary<string, TextureLoad>();
        /// <summary>
        /// Each pouch card is a named tuple, read as .plate and .count. pouchKeys is a separate
        /// list of Labels.
        /// </summary>
        readonly List<(Button card, Label quantity)> pouchCards = new List<(Button, Label)>();
        readonly List<Label> pouchKeys = new List<Label>();
        readonly List<VisualElement> hiddenByCapture = new List<VisualElement>();
        readonly List<VisualElement> clearedByWorldOnly = new List<VisualElement>();
        /// <summary>
        /// -1 is not a UI Toolkit pointer id, since the mouse is 0 and touches and pens start above
        /// it. So at start no pointer matches this field, clDragPointer, dogLabDragPointer or
        /// fr5GuardPointer.
        /// </summary>
        int ccDragPointer = -1;
        readonly List<Action> ccRefresh = new List<Action>();
        readonly List<VisualElement> ccCells = new List<VisualElement>();
        readonly List<VisualElement> ccColumnWords = new List<VisualElement>();
        /// <summary>
        /// Starts at -1, which differs from any version of zero or more. dogLabFailureVersion and
        /// failureNoticeVersion start the same way.
        /// </summary>
        int clFailureVersion = -1;
        int clDragPointer = -1;
        int clSelectedNumber = 1;
        /// <summary>
        /// The cast lab starts on "idle", while the dog lab further down starts on "stand".
        /// </summary>
        string clActiveMotion = "idle";
        float clSpeed = 1f;
        string clActivePreset = "full";
        readonly Dictionary<int, Button> clCastButtons = new Dictionary<int, Button>();
        /// <summary>
        /// With OrdinalIgnoreCase, a lookup with "IDLE" or "Idle" finds the button stored under
        /// "idle". The preset, lighting, weather, wind and ground maps below and the dogLab string
        /// maps do the same.
        /// </summary>
        readonly Dictionary<string, Button> clMotionButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Button> clPresetButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept as a list of (preview, button) pairs rather than a float-keyed dictionary. Finding
        /// the button for a speed means scanning the list, not an exact float key lookup.
        /// dogLabSpeedButtons is shaped the same way.
        /// </summary>
        readonly List<(float preview, Button button)> clSpeedButtons = new List<(float, Button)>();
        readonly Dictionary<string, Button> clLightingButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Button> clWeatherButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Button> clWindButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Button> clGroundButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// goalRows and frGoalRows hold separate GoalRow objects, as do orchardRows and
        /// frOrchardRows further down.
        /// </summary>
        readonly List<GoalRow> goalRows = new List<GoalRow>();
        readonly List<GoalRow> frGoalRows = new List<GoalRow>();
        /// <summary>
        /// Both refill counters start at -1, so the first count of zero or more read into them
        /// differs from the stored value.
        /// </summary>
        int coachRefillsSeen = -1;
        int coachWoodRefillsSeen = -1;
        readonly List<VisualElement> pulsing = new List<VisualElement>();
        string coachTipText = "";
        int coachOneLineFrom = -1;
        /// <summary>
        /// Half of int.MinValue is -1073741824. Subtracting a non-negative frame number up to
        /// 1073741824 from it stays inside int range. Subtracting from int.MinValue itself would
        /// overflow.
        /// </summary>
        int coachHeldTurnFrame = int.MinValue / 2;
        /// <summary>
        /// Values are unnamed tuples, so code reads them as Item1, Item2 and Item3. shadeChecks
        /// below stores unnamed (bool, float) pairs the same way.
        /// </summary>
        /// <summary>
        /// Ordinal comparer: seed kinds differing only in letter case count as different entries.
        /// </summary>
        readonly HashSet<string> otherSeedKinds = new HashSet<string>(StringComparer.Ordinal);
        readonly Dictionary<string, (bool any, float at)> shadeChecks = new Dictionary<string, (bool, float)>();
        readonly HashSet<string> haloInDialogLogged = new HashSet<string>();
        readonly Dictionary<VisualElement, VisualElement> lockedByTutorial = new Dictionary<VisualElement, VisualElement>();
        /// <summary>
        /// Any clock reading minus negative infinity is positive infinity. A test that enough time
        /// has passed since this moment therefore holds at once, with no special first case.
        /// coachFaceShiftAt, solderaMovedAt, solderaBusyAt, solderaLessonAt and toolCardTickAt start the
        /// same way.
        /// </summary>
        float bloomSeatedAt = float.NegativeInfinity;
        /// <summary>
        /// Each entry keeps an element with a StyleFloat and a StyleEnum&lt;Visibility&gt;. Those
        /// inline-style types can hold a keyword such as StyleKeyword.Null as well as a concrete
        /// value.
        /// </summary>
        readonly List<(VisualElement, StyleFloat, StyleEnum<Visibility>)> sweepFaded = new List<(VisualElement, StyleFloat, StyleEnum<Visibility>)>();
        /// <summary>
        /// NaN compares false against every number, itself included, so these values must be tested
        /// with float.IsNaN. NaN also differs from any real time or width written later. The same
        /// holds for solderaMealAt, solderaGuideHeldAt, orchardGrassSince and fr5ListNamesWidth.
        /// </summary>
        public float BloomWidenedAtForTest { get; private set; } = float.NaN;
        public float BloomStillForTest { get; private set; } = float.NaN;
        public int WinClearedHexesForTest { get; private set; } = -1;
        /// <summary>
        /// Array.Empty returns a shared zero-length array. The property and the field points below
        /// therefore start empty rather than null, and enumerating them before any assignment
        /// yields nothing.
        /// </summary>
        public IReadOnlyList<Rect> BloomCoveredForTest { get; private set; } = Array.Empty<Rect>();
        IReadOnlyList<Vector3> fieldGatePoints = Array.Empty<Vector3>();
        IReadOnlyList<Vector3> fieldBirdPerches = Array.Empty<Vector3>();
        /// <summary>
        /// -1 lies below any Time.time value, which starts at zero. restartPendingWaitSince,
        /// sizesClosedAt, lessonCoveredSince, soundsLastAt, focusOutSince, glassReadAt and
        /// welcomeAt start at the same value.
        /// </summary>
        float fieldBirdsLandedAt = -1f;
        /// <summary>
        /// Not readonly, unlike most lists here, so the whole list object can be replaced, not just
        /// its contents. decorSeedlingsShown, datafileEntries, gameplayFiles, fr5ListOrder,
        /// shownRows, frRows, tendTargets and solderaSafePosts are also reassignable.
        /// </summary>
        List<Vector3> fieldSeenPoints = new List<Vector3>();
        public List<string> FieldOpeningPartsForTest { get; } = new List<string>();
        public float FieldGatesAfterArrivalForTest { get; private set; } = float.NaN;
        public float FieldFlipAtRiseForTest { get; private set; } = float.NaN;
        public float FieldFlipFadeForTest { get; private set; } = float.NaN;
        float coachFaceShiftAt = float.NegativeInfinity;
        readonly GestureIntroState gestureIntro = new GestureIntroState();
        readonly List<Rect> gestureObstacles = new List<Rect>();
        /// <summary>
        /// A queue, so pairs come out in the order they were added.
        /// </summary>
        readonly Queue<(string name, string story)> namesWaiting = new Queue<(string, string)>();
        readonly List<GoalRow> orchardRows = new List<GoalRow>();
        readonly List<GoalRow> frOrchardRows = new List<GoalRow>();
        int orchardTopUpsSeen = -1;
        int orchardAckSentStep = -1;
        /// <summary>
        /// Ordinal, case-sensitive set, like timelapseThumbCache further down.
        /// </summary>
        readonly HashSet<string> orchardBareSeen = new HashSet<string>(StringComparer.Ordinal);
        float orchardGrassSince = float.NaN;
        float solderaMovedAt = float.NegativeInfinity;
        HashSet<string> solderaSafePosts = new HashSet<string>(StringComparer.Ordinal);
        float solderaMealAt = float.NaN;
        float solderaBusyAt = float.NegativeInfinity;
        int solderaSelectionSeen = -1;
        float solderaGuideHeldAt = float.NaN;
        float solderaLessonAt = float.NegativeInfinity;
        /// <summary>
        /// A long with -1, differing from any revision of zero or more.
        /// </summary>
        long restartTimedOutRevision = -1;
        float restartPendingWaitSince = -1f;
        float teachPose = -1f;
        int teachPlacedFrame = -1;
        readonly HashSet<VisualElement> teachHooked = new HashSet<VisualElement>();
        float teachLeadShown = 1f;
        readonly List<VisualElement> teachPass = new List<VisualElement>();
        float sizesClosedAt = -1f;
        float lessonCoveredSince = -1;
        readonly List<string> toolCardMissing = new List<string>();
        /// <summary>
        /// Created with the Hud and readonly, so one scheduler instance serves for the component's
        /// whole life. history and gestureIntro are held the same way.
        /// </summary>
        readonly ToolCardScheduler toolCards = new ToolCardScheduler();
        float toolCardTickAt = float.NegativeInfinity;
        readonly List<VisualElement> toolGlowShown = new List<VisualElement>();
        int decorLightCursor = -1;
        bool decorStripOpen = true;
        float decorStripHeight = 220f;
        List<(string, string)> decorSeedlingsShown = new List<(string, string)>();
        readonly List<Button> addSeedChoices = new List<Button>();
        /// <summary>
        /// Queue of floats: the oldest value is dequeued first.
        /// </summary>
        readonly Queue<float> frameTimes = new Queue<float>();
        /// <summary>
        /// The starting text ends in a single ellipsis character, not three dots.
        /// </summary>
        string shownStatus = "Connecting…";
        int shownDebugCount = -1;
        float devBarToggleWidth = 40f;
        float devBarMoreWidth = 38f;
        /// <summary>
        /// int.MinValue as a start means any other int value compared against it differs.
        /// shownSeaLevel starts the same way.
        /// </summary>
        int shownAltitude = int.MinValue;
        int shownSeaLevel = int.MinValue;
        readonly Dictionary<VisualElement, Surface> pullOutSurfaces = new Dictionary<VisualElement, Surface>();
        float devPanelFloor = 90f;
        float soundsLastAt = -1f;
        readonly List<VisualElement> hiddenForRest = new List<VisualElement>();
        readonly List<VisualElement> roundSheetHidden = new List<VisualElement>();
        public List<PlantRow> RoundSheetRowsForTest { get; } = new List<PlantRow>();
        /// <summary>
        /// -1 is not a valid list index, so at start it names no slot.
        /// </summary>
        public int LastShakenSlot { get; private set; } = -1;
        /// <summary>
        /// Public readonly: the list reference is fixed, but any caller can add, remove or clear
        /// entries. XpFloatsShown, XpFloatsGoldShown, JobBarsShown and JobQueueShown are exposed
        /// the same way.
        /// </summary>
        public readonly List<(string hex, Vector2 center)> HexNotesShown = new();
        readonly List<Label> hexNoteLabels = new List<Label>();
        /// <summary>
        /// Five-element unnamed tuples, read by position. The labels showing them sit in
        /// xpFloatLabels.
        /// </summary>
        readonly List<(double X, double Z, string Text, float At, bool Gold)> xpFloats = new List<(double, double, string, float, bool)>();
        readonly List<Label> xpFloatLabels = new List<Label>();

        public readonly List<(string word, Vector2 at, Rect box)> XpFloatsShown = new();
        public readonly List<bool> XpFloatsGoldShown = new();
        readonly GrowthXpWatcher growthXp = new GrowthXpWatcher();
        readonly List<(string label, GrowthXpPlants.Plant plant, int count)> growthXpPlants =
            new List<(string, GrowthXpPlants.Plant, int)>();
        readonly List<TouchPage> pages = new();

        readonly KeyboardCover.Watch keyboardWatch = new KeyboardCover.Watch();
        readonly List<(string Key, Label Text)> statusLines = new List<(string, Label)>();
        readonly List<PhotoHiddenChild> photoHidden = new List<PhotoHiddenChild>();
        int timelapseHour = 12;
        /// <summary>
        /// Handles returned by StartCoroutine, which can later be passed to StopCoroutine.
        /// </summary>
        readonly List<UnityEngine.Coroutine> timelapseFades = new List<UnityEngine.Coroutine>();
        /// <summary>
        /// Pairs each element with a PickingMode in the element named previous. fr5ListPicks keeps
        /// element-to-PickingMode pairs in a dictionary instead.
        /// </summary>
        readonly List<(VisualElement element, PickingMode previous)> timelapseDisabled = new List<(VisualElement, PickingMode)>();
        long timelapseLastStoreVersion = -1;
        int timelapseLastStandingCount = -1;
        readonly Dictionary<string, Texture2D> timelapseThumbCache = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        float pmScale = 1f;
        readonly Dictionary<int, VisualElement> pmIcons = new();
        readonly List<string> feedbackFiles = new List<string>();
        readonly Dictionary<string, Texture2D> feedbackThumbnails = new Dictionary<string, Texture2D>();
        readonly List<Resizable> resizables = new List<Resizable>();
        readonly List<ChildMenu> childMenus = new List<ChildMenu>();
        int sbBackKind = -1;
        /// <summary>
        /// A fixed array of three Button slots that starts with every slot null. An index outside 0
        /// to 2 throws IndexOutOfRangeException. lookRows (four) and frDecorSeps (two) are sized
        /// the same way.
        /// </summary>
        readonly Button[] sbStationButtons = new Button[3];
        /// <summary>
        /// sb state starts on the "prepare" station and the "overview" tab.
        /// </summary>
        string sbStation = "prepare";
        float sbScale = 1f;
        float sbHolderWidth = -1f;
        float sbHolderHeight = -1f;
        readonly Dictionary<string, SbBenchRow> sbBenchRows = new();
        readonly Dictionary<string, SbBenchJob> sbBenchJobs = new();
        readonly List<SbBenchJob> sbEffectQueue = new List<SbBenchJob>();
        int sbFlipShown = -1;
        readonly HashSet<string> sbJobsEnded = new();
        readonly Dictionary<string, SbStorageRow> sbStorageRows = new();
        /// <summary>
        /// Keyed by a value tuple, so equality compares both verb and rowId. The same verb on two
        /// rows gives two separate entries. tendMarkerFor and tendPending use (JobVerb, string)
        /// keys in the same way.
        /// </summary>
        readonly Dictionary<(Torlavex.Play.Verb verb, int rowId), Button> verbButtons = new();
        readonly List<Button> focusButtons = new();
        readonly List<Label> brushSizeLabels = new();
        readonly List<Label> brushSizeGaps = new();

        readonly List<Torlavex.Live.SoundState> soundStates = new();
        /// <summary>
        /// Each sound id maps to its center Button, Label, mute element and an int named hash, all
        /// in one tuple.
        /// </summary>
        readonly Dictionary<string, (Button center, Label label, VisualElement mute, int hash)> soundButtons = new();
        readonly Dictionary<string, Torlavex.Live.SoundState> soundNow = new();
        readonly List<string> soundsLayout = new();
        readonly HashSet<VisualElement> placedOnGeometry = new();
        readonly List<VisualElement> openPullOuts = new();
        readonly List<(Button button, Torlavex.CameraControl.SiteShots.Shot shot)> shotButtons = new();
        int devPanelPlaceFrame = -1;
        List<Torlavex.Presentation.DatafileEntry> datafileEntries = new();
        readonly List<(double At, int Alive)> herdSamples = new();
        readonly List<Button> gameplayXpButtons = new();
        readonly List<(string id, Torlavex.Net.WorldSession session, string what, string done)> gameplayPending = new();
        int gameplayConfigsShown = -1;
        List<GameplayFile> gameplayFiles = new();
        readonly List<(Torlavex.Live.MusicCatalog.Track track, Button button)> musicRowButtons = new();
        int musicSecondsShown = -1;
        int musicLengthShown = -1;
        readonly LookRow[] lookRows = new LookRow[4];
        readonly List<Button> treeButtons = new();
        readonly List<Dialog> dialogs = new();
        /// <summary>
        /// Readable by any caller. -1 differs from any listed count of zero or more.
        /// </summary>
        public int SavedWorldsListed { get; private set; } = -1;
        float tooltipScale = 1f;
        readonly HashSet<string> ddPending = new();
        int dogLabFailureVersion = -1;
        string dogLabSelectedBreedId = "";
        string dogLabActiveMotion = "stand";
        float dogLabSpeed = 1f;
        string dogLabActivePreset = "full";
        int dogLabDragPointer = -1;
        readonly Dictionary<string, Button> dogLabBreedButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Button> dogLabMotionButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Button> dogLabPresetButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Enum-keyed maps: each DogLab lighting, weather, ground or expression value maps to at
        /// most one Button.
        /// </summary>
        readonly Dictionary<Torlavex.Play.DogLabLighting, Button> dogLabLightingButtons = new();
        readonly Dictionary<Torlavex.Play.DogLabWeather, Button> dogLabWeatherButtons = new();
        readonly Dictionary<Torlavex.Play.DogLabGround, Button> dogLabGroundButtons = new();
        readonly Dictionary<Torlavex.Play.DogLabExpression, Button> dogLabExpressionButtons = new();
        readonly List<(float, Button)> dogLabSpeedButtons = new();
        readonly Dictionary<string, Button> dgCards = new();
        readonly Dictionary<string, VisualElement> dgDossiers = new();
        int failureNoticeVersion = -1;
        float failureNoticeMeasuredFont = float.NaN;
        float failureNoticeMeasuredLabelSides = float.NaN;
        float failureNoticeMeasuredWidth = 460f;
        float focusOutSince = -1f;
        readonly List<Vector3> focusPoints = new();
        IReadOnlyList<string> focusHexes = Array.Empty<string>();
        readonly Dictionary<Torlavex.Play.Verb, Surface> fr5VerbSurfaces = new();
        readonly HashSet<Torlavex.Play.Verb> fr5VerbsWanted = new();
        readonly HashSet<Torlavex.Play.Verb> fr5VerbsUnderChip = new();
        readonly HashSet<Torlavex.Play.Verb> fr5VerbsOutOfChip = new();
        readonly Dictionary<Torlavex.Play.Verb, VisualElement> fr5Gears = new();
        readonly VisualElement[] frDecorSeps = new VisualElement[2];
        readonly Dictionary<string, Button> fr5DecorTabs = new();
        readonly List<(string group, VisualElement block)> fr5DecorBlocks = new();
        readonly Dictionary<DecorTileKey, Label> fr5DecorTileCounts = new();
        readonly Dictionary<DecorTileKey, VisualElement> fr5DecorTileOf = new();
        readonly List<(VisualElement, FrameBand)> roomFrames = new();
        int fr5GuardPointer = -1;
        readonly List<(VisualElement, Label)> fr5StockItems = new();
        readonly Dictionary<VisualElement, PickingMode> fr5ListPicks = new();
        string fr5ListSortLong = "";
        List<string> fr5ListOrder = new();
        int fr5ListTestMost = -1;
        readonly List<Button> fr5ListTiles = new();
        readonly Dictionary<string, Label> fr5ListCounts = new();
        float fr5ListNamesWidth = float.NaN;
        readonly Dictionary<int, VisualElement> fingerPresses = new();
        int fingersQuietUntil = -1;
        bool fr5MissionOpen = true;
        int fr5OpenedFor = -1;
        readonly List<VisualElement> fr5AccordionParts = new();
        float glassReadAt = -1f;
        float glassApplied = -1f;
        readonly List<GraphicsRow> graphicsRows = new();
        readonly List<(Button button, Torlavex.Play.GraphicsTest test)> graphicsTestButtons = new();
        bool graphicsMapListOpen = true;
        float graphicsMapRowsCap = float.PositiveInfinity;
        float graphicsMapListLeast = 80f;
        readonly Torlavex.Presentation.HistoryCache history = new Torlavex.Presentation.HistoryCache();
        readonly List<GraphTab> sbGraphTypes = new();
        readonly List<(VisualElement Panel, Label Title, Label Subtitle, HistoryChart Chart, VisualElement Legend)> sbPanels = new();
        readonly List<Dictionary<string, SeriesStyle>> sbLineStyles = new();
        readonly Dictionary<string, string> sbViewOfTab = new();
        readonly Dictionary<string, List<string>> sbAvailable = new();
        readonly HashSet<string> sbHiddenSeries = new();
        string sbTabId = "overview";
        string sbControlsKey = "";
        /// <summary>
        /// The history chart range starts at Range.All.
        /// </summary>
        Torlavex.Presentation.HistoryCache.Range sbRange = Torlavex.Presentation.HistoryCache.Range.All;
        float sbWindowFetchAt = -1f;
        bool sbHiddenFresh = true;
        readonly Dictionary<string, (Label, Label)> sbTileLabels = new();
        readonly List<(Label, string)> razeKeys = new();
        readonly List<(VisualElement, VisualElement)> jobBars = new();
        readonly List<Torlavex.Play.ActionJobs.Bar> activeBars = new();
        public readonly List<(string, int, float, Vector2)> JobBarsShown = new();
        public readonly List<(string, string)> JobQueueShown = new();
        readonly Dictionary<VisualElement, ProgressLoop> loops = new();
        /// <summary>
        /// Nested dictionary: each outer string key holds its own inner dictionary of (int, int)
        /// pairs. An inner dictionary must exist before entries can be added to it.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, (int, int)>> streaks = new();
        readonly Dictionary<VisualElement, float> shaking = new();
        /// <summary>
        /// Paging starts at four rows per page and a single page.
        /// </summary>
        int plantRowsPerPage = 4;
        int plantPages = 1;
        readonly List<(VisualElement Row, Marquee Label, string Key)> plantRowSlots = new();
        List<Torlavex.Presentation.PlantRowView> shownRows = new();
        /// <summary>
        /// Starting at -10 means a clock reading from zero upward is at least 10 seconds past it.
        /// tendPulseStart starts the same way.
        /// </summary>
        float lastRowPressTime = -10f;
        string pointerCursor = "default";
        readonly Dictionary<Torlavex.Play.Verb, EffectLine> deskEffects = new();
        readonly List<VisualElement> hiddenForShot = new();
        int skDogCount = -1;
        bool skEnforceValue = true;
        int skLastLevel = -1;
        int skToggleFrame = -1;
        readonly HashSet<string> skPending = new();
        float skHoldStart = -1f;
        float skScale = 1f;
        float skWide = 1f;
        int skTextLines = 3;
        int skBackKind = -1;
        /// <summary>
        /// Each entry pairs a set of strings with a bool.
        /// </summary>
        readonly List<(HashSet<string>, bool)> skUndoStack = new();
        readonly Dictionary<string, VisualElement> skTiles = new();
        readonly List<(TechTree.SkillLine, Color, float, bool)> skLineStyles = new();
        bool skCellRoom = true;
        int problemSeen = -1;
        List<Torlavex.Play.TendTargets.Target> tendTargets = new();
        /// <summary>
        /// long.MinValue differs from any real second count, so the first comparison with a real
        /// second finds them unequal.
        /// </summary>
        long tendTargetsSecond = long.MinValue;
        readonly Dictionary<(Torlavex.Play.JobVerb, string), TendMarker> tendMarkerFor = new();
        readonly Dictionary<(Torlavex.Play.JobVerb, string), string> tendPending = new();
        float tendPulseStart = -10f;
        readonly Dictionary<Torlavex.Play.JobVerb, Button> tendToolFor = new();
        readonly List<VisualElement> frBrushSegments = new();
        readonly Dictionary<Torlavex.Play.Verb, FrameCell> frCells = new();
        readonly List<FrameSlot> frSlotCells = new();
        bool addHexesOpen = true;
        readonly Dictionary<VisualElement, VisualElement> edgeFills = new();
        readonly SheetAnchor filterAnchor = new SheetAnchor();
        /// <summary>
        /// A field initializer, so LaunchArguments is read once when Unity constructs the
        /// component, before Awake. Not readonly, so the value can later be replaced.
        /// </summary>
        string pendingTouchState = LaunchArguments.Value("-touchState");
        readonly List<(Button, Label, Label, Label)> frInfoRowCells = new();
        List<Torlavex.Presentation.PlantRowView> frRows = new();
        readonly Dictionary<VisualElement, Action> holdActions = new();
        readonly HashSet<VisualElement> heldNow = new();
        readonly List<TrendList> trendLists = new();
        float welcomeAt = -1;
        readonly List<(Button cell, Torlavex.Live.SiteSeasons.SkyChoice choice)> skyCells = new();
        /// <summary>
        /// The month is a nullable int: null is a value distinct from every month number.
        /// </summary>
        readonly List<(Button cell, int? month)> monthCells = new();
        readonly List<(VisualElement section, Label status)> weatherSections = new();
    }
}
