/*
 * Declares the state of the Hud MonoBehaviour. This state covers cached UI Toolkit elements,
 * per-feature flags, timers, pending requests and tuning constants for the mission and coach
 * cards, capture and photo tools, the character and dog labs, decorating, the seed bank, skills,
 * tending and the developer panels. DefaultExecutionOrder(100) makes Unity run this component's
 * lifecycle callbacks after those of scripts left at the default order of 0. Most fields are
 * per-instance and hold the C# defaults (null, 0, false) until set, and nullable fields keep "not
 * set" apart from a real zero or false. The static fields are shared by every instance and outlive
 * any single Hud: cached textures, the finished clip and its metadata, quit state, the active Hud
 * and the public delegate hooks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.World;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UIElements;
using TechTree = Torlavex.UI.TechTree;

namespace Torlavex.UI
{
    /// <summary>
    /// UI Toolkit overlay: mission card, weather and time read-out, grow panel for the selected plant, animal follow controls.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// An interface-typed reference gets plain C# reference equality, not UnityEngine.Object's
        /// overloaded null check, so a destroyed MonoBehaviour behind it still compares non-null
        /// here.
        /// </summary>
        ISiteHost bootstrap;
        SiteController controller;
        /// <summary>
        /// Every element cached in the fields below lives in the tree under this document; if that
        /// tree is rebuilt, the cached references keep pointing at detached elements.
        /// </summary>
        UIDocument document;
        VisualElement root;
        VisualElement hud;
        /// <summary>
        /// Among siblings under one parent, UI Toolkit draws later children over earlier ones, so
        /// the order in which these layer elements are added decides which one covers which.
        /// </summary>
        VisualElement dialogLayer;
        VisualElement overlayLayer;
        VisualElement haloLayer;
        VisualElement topLayer;
        /// <summary>
        /// A float deadline that starts at 0f, so a clock comparison against it passes on the first
        /// check. The other next… floats in this class share that start.
        /// </summary>
        float nextRefresh;
        VisualElement missionCard;
        VisualElement inspectorColumn;
        VisualElement dockRow;
        Button brandButton;
        /// <summary>
        /// Internal, so it is visible only inside this assembly, unlike the public class-name
        /// constants around it.
        /// </summary>
        internal const string PickThrough = "pick-through";
        /// <summary>
        /// Public const, so other types can spell this class name the same way by referring to the
        /// constant rather than to a literal.
        /// </summary>
        public const string SeedOutClass = "seed-out";
        Label locationName;
        Button soundButton;
        VectorIcon speaker;
        Label missionTitle;
        VisualElement missionSteps;
        string missionTip;
        /// <summary>
        /// A plain int counter; in C#'s default unchecked context it wraps to int.MinValue past
        /// int.MaxValue instead of throwing.
        /// </summary>
        int messageVersion;
        /// <summary>
        /// Static, so every Hud shares one texture. Unity's overloaded equality makes a destroyed
        /// texture compare equal to null, so a cached static can read as null after its object is
        /// gone.
        /// </summary>
        static Texture2D missionBarFill;
        /// <summary>
        /// By these three values, FollowedMessages (100) is two pages of 50, and MostNewMessages
        /// (1000) is twenty such pages.
        /// </summary>
        const int MessagePage = 50;
        const int FollowedMessages = 100;
        const int MostNewMessages = 1000;
        Label diagnosticsText;
        VisualElement statusPanel;
        VisualElement diagnostics;
        VisualElement toolbar;
        VisualElement speciesGroup;
        VisualElement seedMenus;
        CompassDial compass;
        Button allSeeds;
        Button dockSeedBank;
        Label allSeedsCount;
        string pouchKey;
        /// <summary>
        /// Public const shared with other types, alongside SeedOutClass.
        /// </summary>
        public const string PouchPlaceClass = "pouch-card-held";
        SiteViewModel current;
        /// <summary>
        /// Holds whether a dropdown menu was open, kept between calls so the current state can be
        /// compared with the earlier one.
        /// </summary>
        bool dropdownMenuWasOpen;
        /// <summary>
        /// Sixty seconds by its name and value; BuildReady here is a float, unlike the millisecond
        /// constants later in the class that are typed long.
        /// </summary>
        const float BuildReadySeconds = 60f;
        Label buildReady;
        float nextBuildCheck;
        /// <summary>
        /// Null when no check has started. Reading Result before IsCompleted blocks the calling
        /// thread, which is Unity's main thread for a MonoBehaviour.
        /// </summary>
        Task<string> buildCheck;
        string shownBuildReady;
        Label monthLabel;
        Label weatherLabel;
        VisualElement frCalendar;
        Label frMonth;
        Label frWeather;
        /// <summary>
        /// A float corner size; it is independent of CellRadius and FrameRadius, so changing those
        /// leaves this at 3.
        /// </summary>
        const float SlotBandCorner = 3f;
        VisualElement feedbackGroup;
        VisualElement captureMenu;
        VisualElement regionLayer;
        VisualElement regionBox;
        VisualElement regionOutline;
        Button captureMenuToggle;
        Button hideUiButton;
        Button cameraButton;
        Button recordButton;
        Button filesButton;
        Label captureStatus;
        Label regionHint;
        Label regionSize;
        Label recordTime;
        VectorIcon recordIcon;
        CapturePurpose selecting;
        /// <summary>
        /// Nullable so that "no drag start yet" (null) differs from a drag that really began at the
        /// screen origin.
        /// </summary>
        Vector2? regionDragStart;
        /// <summary>
        /// A Rect? keeps "no region chosen" (null) apart from a zero-sized Rect at (0,0), which
        /// would otherwise look like a valid pick.
        /// </summary>
        Rect? region;
        /// <summary>
        /// A float time limit for the capture status text; it starts at 0, so it reads as already
        /// passed before the first status is set.
        /// </summary>
        float captureStatusUntil;
        bool uiHidden;
        bool capturing;
        bool recordIconStop;
        /// <summary>
        /// Together with the other flags here, this holds per-instance capture state that starts
        /// false on every new Hud.
        /// </summary>
        bool shiftPress;
        bool worldOnly;
        float nextHiddenScan;
        Button characterCreatorEntry;
        Button ccBack;
        Dialog ccDialog;
        StyleSheet ccStyles;
        VisualElement ccBox;
        VisualElement ccBody;
        VisualElement ccStagePane;
        VisualElement ccView;
        ScrollView ccScroll;
        Label ccViewNote;
        CharacterRecord ccRecord;
        /// <summary>
        /// Typed as Texture, the common base, so either a Texture2D or a RenderTexture can be held
        /// here.
        /// </summary>
        Texture ccShown;
        string ccFit;
        /// <summary>
        /// Float drag position on the x axis only; vertical movement is not stored for the creator,
        /// unlike clDragPos and dogLabDragPos, which are Vector2.
        /// </summary>
        float ccDragX;
        /// <summary>
        /// By its name and value, a drag across the full view width turns the character 540
        /// degrees, one and a half turns; a drag across half the width gives 270.
        /// </summary>
        const float CcDegreesPerViewWidth = 540f;
        /// <summary>
        /// Public const of minus 28, so other types read the same resting yaw; a negative value
        /// turns the other way from a positive one.
        /// </summary>
        public const float CharacterCreatorRestYaw = -28f;
        const float CcCellDesktop = 46f;
        /// <summary>
        /// An interface-typed override that stays null until assigned. Like bootstrap, it does not
        /// use Unity's destroyed-object null check.
        /// </summary>
        ICharacterLab clHostOverride;
        Button clClose;
        Button clPrev;
        Button clNext;
        Button clShot;
        Button clPause;
        Button clRainFxBtn;
        Button clWorldResetBtn;
        Dialog clDialog;
        StyleSheet clStyles;
        VisualElement clBox;
        VisualElement clBody;
        VisualElement clStagePane;
        VisualElement clView;
        ScrollView clRail;
        Label clActivePill;
        Label clViewNote;
        Label clFailureNote;
        Label clTelemetry;
        /// <summary>
        /// A handle returned by the UI Toolkit scheduler. Keeping it lets the item be paused or
        /// resumed later; without the handle, a running item could not be stopped.
        /// </summary>
        IVisualElementScheduledItem clPackTick;
        bool clChangesBySelf;
        Texture clShown;
        string clFit;
        /// <summary>
        /// Pairs with clDragPanHeight, which selects between two drag behaviours; both reset to
        /// their defaults on a new Hud.
        /// </summary>
        Vector2 clDragPos;
        bool clDragPanHeight;
        VisualElement coachCard;
        VisualElement coachBadge;
        VisualElement goalCard;
        Label coachLine;
        Label coachStep;
        Label coachTip;
        Button coachMenuButton;
        bool coachCardPressed;
        Label coachSelected;
        /// <summary>
        /// SeedBar instances appear twice, once for the coach card and once as frCoachSeeds,
        /// matching the duplicated desktop and fr-prefixed element sets throughout the class.
        /// </summary>
        SeedBar coachSeeds;
        VisualElement frCoach;
        VisualElement frGoal;
        Label frCoachStep;
        Label frCoachLine;
        Label frCoachTip;
        VisualElement frCoachWords;
        /// <summary>
        /// Holds a CoachWordsWidth helper for the fr coach words element; it is null until created.
        /// </summary>
        CoachWordsWidth frCoachWordsWidth;
        StepLeaves coachLeaves;
        StepLeaves frCoachLeaves;
        Label frCoachCount;
        Button frCoachFold;
        Button frCoachMenu;
        VisualElement frCoachFoldUp;
        VisualElement frCoachFoldDown;
        /// <summary>
        /// Three states: null for no choice made, true, or false. This means a default can still
        /// apply until someone chooses.
        /// </summary>
        bool? coachFoldChoice;
        bool seedHexInfoOpened;
        bool coachFoldPressed;
        SeedBar frCoachSeeds;
        TutorialHalo pouchOutline;
        GoalRow solderaRow;
        GoalRow frSolderaRow;
        /// <summary>
        /// A nullable YardGoal, where null means no goal is marked. markedGoal and goalTapped are
        /// separate, so marking one does not set the other.
        /// </summary>
        TutorialGuide.YardGoal? markedGoal;
        TutorialGuide.YardGoal? goalTapped;
        Tutorial tutorial;
        /// <summary>
        /// These int step counters start at 0 on each Hud. 0 is also an ordinary int value, so a
        /// stored 0 and an untouched field look the same.
        /// </summary>
        int coachStepSeen;
        int coachStepRecorded;
        string coachIdRecorded;
        bool coachWonRecorded;
        string koloheHexSeen;
        GameText.SolderaSituation solderaSituation;
        int solderaGoalCount;
        int solderaCheckStep;
        float solderaCheckAt;
        bool coachHidden;
        bool winShown;
        bool winPending;
        bool ackSent;
        bool bankVisited;
        string coachExtra;
        float coachStepAt;
        bool coachRepeated;
        /// <summary>
        /// A width threshold of 300 for goal rows, alongside CoachLineHeldWidth at 250; the two are
        /// independent constants.
        /// </summary>
        const float GoalRowsWrapWidth = 300f;
        const float CoachLineHeldWidth = 250f;
        bool coachHeldShort;
        bool coachOneLine;
        /// <summary>
        /// Counted in frames, not seconds, so the wait depends on frame rate: at 60 fps, 3 frames
        /// is about 0.05 s, and at 30 fps it is 0.1 s.
        /// </summary>
        const int CoachOneLineSettleFrames = 3;
        int coachHeldFlickers;
        /// <summary>
        /// Also frame-based: 10 frames lasts about 0.17 s at 60 fps but 0.33 s at 30 fps.
        /// </summary>
        const int CoachHeldFlickerFrames = 10;
        /// <summary>
        /// Nullable so that "no room measured yet" differs from a measured room of zero width.
        /// </summary>
        float? coachHeldRoom;
        float coachHeldNeed;
        float coachLineShown;
        Button tutorialNext;
        Button tutorialFinish;
        bool arrivalShown;
        int clockStepSeen;
        string coachDo;
        GameText.TutorialSituation coachSituation;
        string seedsLead;
        (long, double)? firstSeedWait;
        Button frMenuSeedBank;
        float coachExtraUntil;
        bool coachExtraShown;
        /// <summary>
        /// Nullable float, so an unset start time (null) is not mistaken for a start at time 0.
        /// </summary>
        float? stepLineSince;
        /// <summary>
        /// Ten seconds for an aside and a separate five for AsideWaitSeconds; the two are
        /// independent.
        /// </summary>
        const float AsideSeconds = 10f;
        const float AsideWaitSeconds = 5f;
        bool otherSeedsKnown;
        float pollinatorCheckAt;
        /// <summary>
        /// Public, so other types can use the same aside key; ShadeLineKey below is private and
        /// stays within this class.
        /// </summary>
        public const string SproutedAsideKey = "sprouted";
        const string ShadeLineKey = "shade";
        /// <summary>
        /// Public float gap of 6, shared with other types.
        /// </summary>
        public const float WinGap = 6f;
        LockPass lastLockPass;
        bool lockPassSteady;
        /// <summary>
        /// Public class-name constants of this group share this spelling with any stylesheet
        /// selectors written for them; renaming a value here does not rename those selectors.
        /// </summary>
        public const string TutorialLockedClass = "tutorial-locked";
        public const string TutorialWorldClass = "tutorial-world";
        public const string ToolBloomClass = "tool-bloom";
        public const string ToolBloomStartClass = "tool-bloom-start";
        /// <summary>
        /// Milliseconds as an int, unlike the float-second durations around it: 550 ms is 0.55 s.
        /// </summary>
        public const int ToolBloomMs = 550;
        /// <summary>
        /// Float seconds, in contrast to ToolBloomMs; 2 s still and 3.2 s widening by their names.
        /// </summary>
        public const float BloomStillSeconds = 2f;
        public const float BloomWidenSeconds = 3.2f;
        public const float WinSweepSeconds = 8f;
        /// <summary>
        /// SweepFadeOut (0.6) and SweepFadeIn (0.4) are separate constants, so changing one leaves
        /// the other as it is.
        /// </summary>
        public const float SweepFadeOut = 0.6f;
        public const float SweepFadeIn = 0.4f;
        string bloomArea;
        bool loadPosePending;
        const float LoadPoseSeconds = 1.6f;
        string seedsLeadSeen;
        const float SeedsLeadSeconds = 1.6f;
        /// <summary>
        /// Nullable float; null means no start zoom has been requested, and it stays distinct from
        /// a request made at time 0.
        /// </summary>
        float? startZoomAsked;
        const float StartZoomSeconds = 2.2f;
        /// <summary>
        /// A nearest distance of 20, the same value as FocusNearest and SolderaMealNearest, though
        /// each is its own constant.
        /// </summary>
        const float StartZoomNearest = 20f;
        WinSweep winSweep;
        float winSweepAt;
        float sweepFade;
        bool sweepHides;
        /// <summary>
        /// Public float timings for the field opening, in seconds by their names, readable by other
        /// types.
        /// </summary>
        public const float FieldDescendSeconds = 1.8f;
        public const float FieldGateSeconds = 1.5f;
        public const float FieldRiseSeconds = 3f;
        public const float FieldHoldSeconds = 0.6f;
        public const float FieldReturnSeconds = 2f;
        public const float FieldBirdsBeatSeconds = 0.3f;
        public const float FieldBirdsLatestSeconds = 2.8f;
        public const float FieldBirdsPerchSeconds = 4.5f;
        /// <summary>
        /// A pitch of 0.45 for the gate, set against FieldHighPitch's 1 further down.
        /// </summary>
        public const float FieldGatePitch = 0.45f;
        /// <summary>
        /// FieldGateNearest (7) sits below FieldGateFarthest (16), giving a range of 9.
        /// </summary>
        public const float FieldGateNearest = 7f;
        public const float FieldGateFarthest = 16f;
        public const float FieldWaitSeconds = 12f;
        public const float FieldEntrySeconds = 1.5f;
        public const float FieldHighPitch = 1f;
        FieldOpeningPart fieldOpening;
        float fieldOpeningAt;
        float fieldPartAt;
        float fieldRiseAt;
        /// <summary>
        /// Nullable, so "no gate view captured" is kept apart from any captured view;
        /// fieldReturnView beside it has no such empty state.
        /// </summary>
        CameraView? fieldGateView;
        CameraView fieldReturnView;
        string fieldOpenId;
        bool fieldOpenSent;
        bool fieldOpenOnEntry;
        float fieldEntryAfter;
        bool fieldLinePending;
        /// <summary>
        /// A share of 0.2, public so other types use the same fraction.
        /// </summary>
        public const float FieldRiseBackShare = 0.2f;
        /// <summary>
        /// BonusCardId below repeats this text after "bonus:" as its own literal, so changing
        /// BonusLesson leaves the card id unchanged.
        /// </summary>
        const string BonusLesson = "lights";
        const string BonusCardId = "bonus:lights";
        const string BonusGroup = "Light";
        BonusState bonusStateNow;
        bool bonusSawDecor;
        /// <summary>
        /// Relative picture paths held as text; the two faces are separate constants, so swapping
        /// one leaves the other.
        /// </summary>
        const string CoachFacePicture1 = "aunty/aunty-1a.png";
        const string CoachFacePicture2 = "aunty/aunty-2a.png";
        /// <summary>
        /// A float of 8 for the coach face rest.
        /// </summary>
        const float CoachFaceRest = 8f;
        CoachFace coachFace;
        CoachFace frCoachFace;
        VisualElement coachBubble;
        VisualElement frCoachFaceCell;
        SoftShow coachSoft;
        SoftShow frCoachSoft;
        Texture2D coachPicture1;
        Texture2D coachPicture2;
        /// <summary>
        /// Starts false, so the coach pictures count as not yet read on every new Hud.
        /// </summary>
        bool coachFacesRead;
        bool coachFaceSecond;
        string coachFaceLine;
        /// <summary>
        /// A colon-separated key, in the same style as BonusCardId and the feedback and capture
        /// notice keys.
        /// </summary>
        const string GestureIntroKey = "gestures:intro";
        /// <summary>
        /// 0.22 seconds by name, shorter than FocusFadeIn at 0.3.
        /// </summary>
        const float GestureFadeInSeconds = 0.22f;
        VisualElement gestureRoot;
        VisualElement gesturePanel;
        VisualElement gesturePill;
        GestureOverlayCanvas gestureCanvas;
        GestureProgressDots gestureDots;
        Label gestureText;
        Button gestureSkip;
        float gestureStepAt;
        bool gestureShown;
        GestureLessonStep gestureDrawnStep;
        /// <summary>
        /// Vector2 size last used for the gesture panel; it starts at (0,0) before any placement.
        /// </summary>
        Vector2 gesturePlacedSize;
        Rect gestureLeftSlider;
        Rect gestureRightSlider;
        Rect gestureInputArea;
        /// <summary>
        /// A public instance bool that any code holding the Hud can set; false by default.
        /// </summary>
        public bool GestureIntroNoSliderBandForTest;
        GrowthRing growthRing;
        Label nameLabel;
        string nameHex;
        float nameUntil;
        /// <summary>
        /// Lift values of 1.4 for the ring and 3.8 for the name, independent of each other.
        /// </summary>
        const float RingLift = 1.4f;
        const float NameLift = 3.8f;
        /// <summary>
        /// Five seconds by name, the same value as SizesLookSeconds but a separate constant.
        /// </summary>
        const float NameSeconds = 5f;
        GameText.OrchardSituation orchardSituation;
        string markedOrchardZone;
        Tutorial orchardPreviewTutorial;
        /// <summary>
        /// A nullable int, so a saved step of 0 differs from nothing saved (null).
        /// </summary>
        int? orchardPreviewSavedStepSeen;
        VisualElement orchardGoalPressed;
        Vector2 orchardGoalPressedAt;
        /// <summary>
        /// A list that stays null until built; orchardRingBoard beside it holds a
        /// SiteData.TutorialData of matching name.
        /// </summary>
        List<string> orchardRing;
        SiteData.TutorialData orchardRingBoard;
        bool orchardGrassBack;
        float orchardGrassCheckAt;
        /// <summary>
        /// 180 seconds by its name, which is three minutes.
        /// </summary>
        const float OrchardGrassWaitSeconds = 180f;
        List<(string, string)> solderaRing;
        SiteData.TutorialData solderaRingBoard;
        /// <summary>
        /// An array of lists: the array and each list inside it are separate objects, so a non-null
        /// array can still hold null entries.
        /// </summary>
        List<string>[] solderaFenceRings;
        SiteData.TutorialData solderaFenceRingsBoard;
        int solderaCameraStep;
        float solderaKiaweSeenAt;
        bool solderaPatchShown;
        bool solderaPatchesShown;
        const float SolderaMoveSeconds = 2.2f;
        /// <summary>
        /// A distance cap of 260, far larger than SolderaApproachMeters at 18.
        /// </summary>
        const float SolderaMoveMaxDistance = 260f;
        const float SolderaApproachMeters = 18f;
        const float SolderaMealNearest = 20f;
        const float SolderaQuietSeconds = 2.5f;
        int solderaGuideSelection;
        int solderaLessonStep;
        string solderaLessonStepId;
        /// <summary>
        /// Public, unlike the other Soldera constants around it, so other types can read this
        /// six-second value.
        /// </summary>
        public const float SolderaMealGuideSeconds = 6f;
        const float PoseFarther = 2f;
        SiteData posesSite;
        SiteData.TutorialData posesBoard;
        TutorialCamera posesKnown;
        Button frCoachRestart;
        string restartSent;
        float restartSentAt;
        bool leavingForFirstRun;
        float leavingForFirstRunAt;
        Button restartRow;
        bool restartFrames;
        const float RestartMoveSeconds = 2.2f;
        /// <summary>
        /// Internal, so code in this assembly can share the same notice key.
        /// </summary>
        internal const string RestartTimeoutNoticeKey = "tutorial-restart-timeout";
        /// <summary>
        /// An internal limit of 20 seconds, the same value as TreeAnswerSeconds but declared apart.
        /// </summary>
        internal const float RestartWaitTimeoutSeconds = 20f;
        string restartTimedOutId;
        string restartPendingWaitId;
        /// <summary>
        /// An internal clock delegate that stays null unless assigned; invoking a null delegate
        /// throws NullReferenceException.
        /// </summary>
        internal Func<float> RestartClockForTest;
        bool restartWaits;
        const float TeachShrinkSeconds = 0.6f;
        const float TeachGrowWaitSeconds = 0.5f;
        const float TeachWordsFade = 0.45f;
        const float TeachPaperFade = 0.55f;
        /// <summary>
        /// TeachLeastTouch (236), TeachShortTouch (440) and TeachWidestTouch (560) rise in that
        /// order.
        /// </summary>
        const float TeachLeastTouch = 236f;
        const float TeachShortTouch = 440f;
        const float TeachGrownMargin = 4f;
        const float TeachWidestTouch = 560f;
        /// <summary>
        /// Milliseconds as a long: 100 ms is 0.1 s. Long matches the millisecond type that UI
        /// Toolkit's scheduler takes for delays.
        /// </summary>
        const long TeachSmallEaseBackMs = 100L;
        string teachPending;
        string teachHeldBy;
        Dialog teachDialog;
        bool teachOpened;
        VisualElement teachBox;
        VisualElement teachCard;
        VisualElement teachPrint;
        VisualElement teachWords;
        bool teachStacked;
        CoachFace teachFace;
        StepLeaves teachLeaves;
        Label teachTitle;
        Label teachText;
        ScrollView teachBody;
        Button teachNext;
        Button teachSkip;
        bool teachGrown;
        string teachStep;
        bool teachShrinking;
        float teachShrinkAt;
        Rect teachFrom;
        IVisualElementScheduledItem teachTween;
        /// <summary>
        /// Nullable, so "no origin recorded" (null) is kept apart from an origin at (0,0).
        /// </summary>
        Vector2? teachOrigin;
        Vector2 teachPlaced;
        Button coachInfoButton;
        Button frCoachInfo;
        bool frCoachInfoPressed;
        bool teachLanternPicked;
        string teachDecorAtStart;
        VisualElement teachChainShown;
        float teachChainAt;
        bool teachGuideHeld;
        bool coachMoveHeld;
        bool coachMoving;
        /// <summary>
        /// Scheduler handle kept so the small ease can be paused or replaced.
        /// </summary>
        IVisualElementScheduledItem teachSmallEase;
        /// <summary>
        /// A nullable float, so a missing earlier size (null) is distinct from a real size of 0.
        /// </summary>
        float? teachSmallBefore;
        TeachLeader teachLeader;
        bool teachGrowing;
        float teachGrowAt;
        float teachGrowAsked;
        string teachGrewStep;
        VisualElement teachPressRoot;
        bool teachAgain;
        int teachPage;
        VisualElement teachSizes;
        /// <summary>
        /// A species id held as text.
        /// </summary>
        const string SizesSpecies = "ilima";
        const float SizesLookSeconds = 5f;
        string teachSeedHex;
        string teachLessonSeen;
        int teachLessonStep;
        /// <summary>
        /// Fixed text kept as a private constant.
        /// </summary>
        const string TeachRefused = "the dialog guard";
        const float TeachAsideLeast = 300f;
        /// <summary>
        /// A nullable Rect, where null means no gap, which is not the same as a zero-sized Rect at
        /// the origin.
        /// </summary>
        Rect? teachHexGap;
        string lessonViewFor;
        string lessonHeldFor;
        /// <summary>
        /// 0.3 seconds for the covered lesson and 0.8 seconds for the view, separate values.
        /// </summary>
        const float LessonCoveredSeconds = 0.3f;
        const float LessonViewSeconds = 0.8f;
        /// <summary>
        /// The prefix includes its colon, so any id built from it reads "tool:" followed by the
        /// rest.
        /// </summary>
        const string ToolCardPrefix = "tool:";
        const float ToolCardMargin = 16f;
        /// <summary>
        /// A widen factor of 1.5 and a narrowest share of 0.5, both plain floats.
        /// </summary>
        const float ToolCardWiden = 1.5f;
        const float ToolCardNarrowest = 0.5f;
        string toolCardSaid;
        string toolCardPlace;
        /// <summary>
        /// A 0.25-second interval, which is four ticks per second.
        /// </summary>
        const float ToolCardTickInterval = 0.25f;
        /// <summary>
        /// A dot-separated key, a different style from the colon keys elsewhere in the class.
        /// </summary>
        const string FenceAroundsKey = "toolcards.fence-arounds";
        bool fenceAroundsRead;
        VisualElement teachShots;
        string toolGlowNext;
        string toolGlow;
        bool toolGlowChipperOn;
        bool toolGlowBrushOn;
        VisualElement toolGlowPressRoot;
        Button debugInfoButton;
        Button debugCopy;
        VisualElement debugStrip;
        VisualElement debugStripToolbar;
        Label debugStripId;
        Label debugStripDetails;
        bool debugStripOpen;
        /// <summary>
        /// 1.5 seconds by name, the same as FieldGateSeconds and FieldEntrySeconds but declared
        /// separately.
        /// </summary>
        const float CopiedSeconds = 1.5f;
        Button decorButton;
        Button decorItemButton;
        Button decorToolPlace;
        Button decorToolEdit;
        Button decorMove;
        Button decorRemove;
        Button frDecorItem;
        Button frDecorToolPlace;
        Button frDecorToolEdit;
        Button frDecorRemove;
        Button frDecorUndo;
        Button frDecorPlace;
        Button frDecorMove;
        Button frDecorCancel;
        VisualElement decorBar;
        VisualElement decorSwatches;
        VisualElement frDecor;
        VisualElement frDecorSwatches;
        VisualElement decorItemPicture;
        VisualElement frDecorItemPicture;
        VisualElement decorStrip;
        Label decorItemName;
        Label decorItemEyebrow;
        Label decorStatus;
        Label frDecorItemName;
        Label frDecorItemEyebrow;
        Label frDecorStatus;
        Label decorButtonLabel;
        /// <summary>
        /// Signature strings start null, and a null string never equals a non-null one, so the
        /// first comparison against any built text reads as changed.
        /// </summary>
        string decorSignature;
        string decorSwatchSignature;
        string decorLightSignature;
        DecorStripParts decorLightStrip;
        DecorStripParts frDecorLightStrip;
        string decorLightBoxOwner;
        Button decorHeight;
        Button frDecorHeight;
        Button frDecorWallHeight;
        Button frDecorSet;
        VisualElement decorWallHeightStrip;
        /// <summary>
        /// SliderInt holds whole numbers only, unlike the float Slider fields used elsewhere.
        /// </summary>
        SliderInt decorWallHeightSlider;
        Label decorWallHeightValue;
        Surface decorWallHeightSurface;
        VisualElement wallLoupe;
        VisualElement wallLoupeView;
        Label wallLoupeTag;
        Label wallSegReadout;
        /// <summary>
        /// A RenderTexture owns GPU memory until it is released or destroyed. Dropping this
        /// reference alone does not free it.
        /// </summary>
        RenderTexture wallLoupeBound;
        Button decorCollect;
        Button frDecorCollect;
        VisualElement decorCollectWallIcon;
        /// <summary>
        /// User-facing tooltip text shown as-is.
        /// </summary>
        const string CollectTip = "Collect seeds or cuttings from the selected blooming flowers";
        const string WallCornerTip = "Corner: the selected point, or the newest while drawing, turns sharp, or curves again";
        /// <summary>
        /// "(Del)" is part of the text only; the string does not bind the key.
        /// </summary>
        const string WallRemoveTip = "Remove the selected point or stretch of the wall (Del)";
        Label decorItemCount;
        Label frDecorItemCount;
        bool decorShown;
        float decorStatusHeight;
        /// <summary>
        /// A gap of 6, the same as PortraitGap, FocusEdgeGap and WinGap but independent of them.
        /// </summary>
        const float DecorStatusGap = 6f;
        float decorOverTrayApplied;
        bool frDecorCollectPressed;
        /// <summary>
        /// "(O or 0)" is only text inside the tip; changing a key binding does not change this
        /// string.
        /// </summary>
        const string DecorateTip = "Place decorations and flowers, one at a time (O or 0)";
        bool decorWallControls;
        /// <summary>
        /// Three swatch counts share the value 4 but are separate constants, so editing one leaves
        /// the other two at 4.
        /// </summary>
        public const int SwatchesInARow = 4;
        const int SwatchesOnATile = 4;
        public const int SwatchesInTheFrame5Bar = 4;
        VisualElement decorColourPage;
        string decorColourPageOf;
        /// <summary>
        /// Action&lt;int&gt; fields stay null until assigned; invoking them while null throws
        /// NullReferenceException.
        /// </summary>
        Action<int> decorColourChoose;
        Surface decorColourSurface;
        Action<int> decorColourShow;
        int decorColourShown;
        VisualElement decorColourStrip;
        Surface decorColourStripSurface;
        bool decorColourStripPalettes;
        bool decorColourStripLit;
        Button decorColourButton;
        VisualElement decorColourSample;
        VisualElement decorColourPicture;
        Label decorColourName;
        bool decorColourButtonPalettes;
        DecorCatalogueView decorStripView;
        DecorCatalogueView decorPageView;
        VisualElement decorTurnLeft;
        VisualElement decorTurnRight;
        VisualElement frDecorTurnLeft;
        VisualElement frDecorTurnRight;
        TouchPage decorPage;
        string decorMarkedItem;
        /// <summary>
        /// A swatch step of 30 and a tile frame of 14, plain float sizes.
        /// </summary>
        const float FitSwatchStep = 30f;
        const float TileFrame = 14f;
        VisualElement developerBar;
        VisualElement devPanel;
        VisualElement debugMessagesPanel;
        VisualElement devActions;
        Label buildIdentity;
        Label fpsValue;
        Label syncStatus;
        Label devResult;
        Label datafileStatus;
        Label freezeLabel;
        Label addSeedsStatus;
        Button diagnosticsButton;
        Button devToggle;
        Button debugToggle;
        Button growSelected;
        Button clearStoredSeeds;
        Button clearHistory;
        Button datafileToggle;
        Button addSeedsToggle;
        Button pouchUpgrade;
        ScrollView devScroll;
        MessageListView debugMessages;
        Slider timeOfDay;
        Toggle freezeCycle;
        Toggle highlightAnimals;
        VisualElement addSeedsMenu;
        float nextFps;
        bool datafileBusy;
        /// <summary>
        /// Notice text shown as-is.
        /// </summary>
        const string Stage2Notice = "This Stage 2 server has developer actions disabled. Employee test tools need server approval.";
        /// <summary>
        /// Notice text for when the world server gives no answer.
        /// </summary>
        const string WaitingNotice = "The developer actions wait for the world server: it does not answer, or this world stopped working.";
        bool shownDebugOpen;
        VisualElement devBarLeft;
        VisualElement devBarRight;
        VisualElement devBarExtras;
        VisualElement devBarMorePanel;
        VisualElement devBarMoreTop;
        VisualElement devBarMoreBody;
        Button devBarMore;
        VisualElement featuresChip;
        Label featuresValue;
        int devBarLevel;
        float devBarLabelWidth;
        float devBarExtrasWidth;
        float devBarSide;
        VisualElement performanceChip;
        VisualElement altitudeChip;
        Label altitudeValue;
        float nextAltitude;
        /// <summary>
        /// Surface handles for several developer and capture panels, all null until created.
        /// </summary>
        Surface devPanelSurface;
        Surface debugMessagesSurface;
        Surface devBarMoreSurface;
        Surface captureMenuSurface;
        Surface addSeedsSurface;
        Button characterLabEntry;
        Button dogLabEntry;
        string pouchNote;
        int addSeedsSent;
        /// <summary>
        /// Gaps of 10 above and 8 below, deliberately unequal values.
        /// </summary>
        const float DevPanelGapAbove = 10f;
        const float DevPanelGapBelow = 8f;
        /// <summary>
        /// The float closest to one third; 0.33333334 is how a float rounds 1/3.
        /// </summary>
        const float ColumnKeeps = 0.33333334f;
        float columnYield;
        Button soundsToggle;
        VisualElement soundsPanel;
        VisualElement soundsRows;
        ScrollView soundsScroll;
        Label soundsNote;
        Label soundsLast;
        /// <summary>
        /// The message text and its expiry time, soundsMessageUntil, are stored as a pair.
        /// </summary>
        string soundsMessage;
        float soundsMessageUntil;
        string devNotice;
        Button animalsToggle;
        Button addGoat;
        Button goatsReset;
        VisualElement goatsPanel;
        VisualElement animalsRows;
        ScrollView animalsScroll;
        Toggle freezeAnimals;
        Label freezeNote;
        /// <summary>
        /// Nullable bool, where null means no freeze state is awaited; freezeWantedAt keeps the
        /// time alongside it.
        /// </summary>
        bool? freezeWanted;
        float freezeWantedAt;
        /// <summary>
        /// Tooltip text; the list of animals inside it is plain wording and does not decide which
        /// animals the toggle affects.
        /// </summary>
        const string FreezeTooltip = "Freeze animals: goats, cows, Bridge, chickens · clocks pause · this world · off by default";
        Label goatsNote;
        Label goatsMealsValue;
        Label goatsStarveValue;
        Label goatsHerd;
        Label goatsStatus;
        SliderInt goatsMeals;
        SliderInt goatsStarve;
        /// <summary>
        /// A delay of 0.3 seconds, shorter than any of the Soldera timings.
        /// </summary>
        const float GoatsSendDelay = 0.3f;
        (int value, float at)? mealsDraft;
        (int value, float at)? starveDraft;
        bool goatsAwaiting;
        Button interfaceToggle;
        VisualElement interfacePanel;
        ScrollView interfaceScroll;
        Label interfaceResult;
        DropdownField typefaceChoice;
        Toggle clearButtonsToggle;
        Toggle seeThroughMenusToggle;
        Toggle extraDebugToggle;
        Toggle actionSpeedToggle;
        Toggle realisticShooToggle;
        Toggle fenceLineMarkToggle;
        Toggle plainLoadingToggle;
        Button resetToggle;
        VisualElement resetPanel;
        VisualElement resetActions;
        ScrollView resetScroll;
        Label resetResult;
        Label savedDataHeading;
        Button shotsToggle;
        VisualElement shotsPanel;
        ScrollView shotsScroll;
        Label shotsResult;
        SiteShots siteShots;
        /// <summary>
        /// A nullable Vector2, so a panel placed at (0,0) stays distinct from one never placed.
        /// </summary>
        Vector2? devPanelPlace;
        float devPanelDrawnWidth;
        Dialog datafilesDialog;
        VisualElement datafilesList;
        TextField datafileName;
        Button datafileSave;
        Button datafileLoad;
        Button datafileDelete;
        /// <summary>
        /// A counter int that wraps past int.MaxValue in the default unchecked context.
        /// </summary>
        int datafilesVersion;
        string selectedDatafile;
        (string Path, float At) lastCardPress;
        /// <summary>
        /// ProfilerRecorder is a disposable struct; a started recorder holds native resources until
        /// Dispose is called.
        /// </summary>
        ProfilerRecorder drawCalls;
        ProfilerRecorder triangles;
        Button playerToggle;
        Button gameplayToggle;
        Button gameplayResetButton;
        Button gameplayLoadButton;
        VisualElement playerPanel;
        VisualElement playerRows;
        VisualElement gameplayPanel;
        VisualElement gameplayRows;
        VisualElement gameplayConfigList;
        ScrollView playerScroll;
        ScrollView gameplayScroll;
        Toggle godModeToggle;
        Label actionsHeading;
        Label gameplayLevel;
        Label playerNote;
        Label gameplayNote;
        Label gameplayConfigLine;
        Label playerStatus;
        Label gameplayStatus;
        /// <summary>
        /// Nullable wanted state, paired with godWantedId; null means nothing is pending.
        /// </summary>
        bool? godWanted;
        string godWantedId;
        Toggle droughtToggle;
        Label droughtNote;
        bool? droughtWanted;
        string droughtWantedId;
        float droughtWantedAt;
        /// <summary>
        /// A Newtonsoft JObject, null until loaded; gameplayConfigsProblem and
        /// gameplayConfigsLoading sit beside it.
        /// </summary>
        JObject gameplayConfigs;
        string gameplayConfigsProblem;
        bool gameplayConfigsLoading;
        int gameplayConfigsVersion;
        /// <summary>
        /// An int request counter, separate from gameplayConfigsVersion, so the two can advance
        /// independently.
        /// </summary>
        int gameplayConfigsRequest;
        string gameplayConfigsShownFor;
        Dialog gameplayLoadDialog;
        VisualElement gameplayFileList;
        Label gameplayLoadStatus;
        Button gameplayLoadConfirm;
        string selectedGameplayFile;
        bool gameplayUploading;
        /// <summary>
        /// Static, so every Hud shares one folder string, and it stays across instances.
        /// </summary>
        static string selfTestConfigFolder;
        (string Path, float When) lastGameplayFilePress;
        Button musicToggle;
        Button musicPrevious;
        Button musicPlay;
        Button musicNext;
        VisualElement musicPanel;
        VisualElement musicRows;
        VisualElement musicFill;
        VisualElement musicPlayIcon;
        VisualElement musicPauseIcon;
        ScrollView musicScroll;
        VisualElement musicScrollTo;
        Label musicTitle;
        Label musicGroup;
        Label musicTime;
        Label musicNextLine;
        Label musicNote;
        Toggle musicSwitch;
        Toggle musicFollow;
        /// <summary>
        /// A MusicCatalog reference held for the rows, with the last shown track, next track and
        /// group kept beside it.
        /// </summary>
        MusicCatalog musicRowsOf;
        MusicCatalog.Track musicTrackShown;
        MusicCatalog.Track musicNextTrackShown;
        MusicCatalog.Group musicNextShown;
        bool musicFollowShown;
        Button plantsToggle;
        Button lookReset;
        VisualElement plantsPanel;
        VisualElement plantsRows;
        ScrollView plantsScroll;
        Label plantsStatus;
        Label lookTargetLine;
        Label lookStateLine;
        Toggle lookKeep;
        Slider lookDroop;
        Slider lookPale;
        Slider lookSaturation;
        Slider lookGloss;
        string lookOverrideId;
        Label treeTargetLine;
        Button treeKill;
        Button treeFell;
        Button treeDecay;
        Button pueoPerch;
        Toggle decayRateToggle;
        /// <summary>
        /// A nullable long, so a wanted rate of 0 differs from no wanted rate (null).
        /// </summary>
        long? decayRateWanted;
        string decayRateWantedId;
        float decayRateWantedAt;
        TreePending treePending;
        /// <summary>
        /// 20 seconds by name.
        /// </summary>
        const float TreeAnswerSeconds = 20f;
        /// <summary>
        /// Public class-name constants shared with other types that build or style dialogs.
        /// </summary>
        public const string DialogClose = "dialog-x";
        public const string DialogWhole = "dialog-whole";
        public const string DialogHeaderRow = "dialog-header";
        Dialog problemDialog;
        Button missionsOpener;
        Label tooltipLabel;
        VisualElement tooltipTarget;
        float tooltipAt;
        /// <summary>
        /// Rect of the element under the tooltip, kept beside tooltipAt; it starts as a zero Rect.
        /// </summary>
        Rect tooltipFrom;
        VisualElement pinnedTooltip;
        VisualElement focusRing;
        bool lastInputKeyboard;
        bool focusRingOn;
        bool tabbing;
        Dialog ddDialog;
        SiteData ddPendingSite;
        /// <summary>
        /// Public, eight seconds by its name.
        /// </summary>
        public const float DismissCameraMaxSeconds = 8f;
        /// <summary>
        /// An interface override for the dog lab that stays null unless set, the same pattern as
        /// clHostOverride.
        /// </summary>
        IDogLab dogLabHostOverride;
        Dialog dogLabDialog;
        VisualElement dogLabBox;
        VisualElement dogLabBody;
        VisualElement dogLabStagePane;
        VisualElement dogLabView;
        ScrollView dogLabRail;
        Label dogLabActivePill;
        Label dogLabViewNote;
        Label dogLabFailureNote;
        Label dogLabTelemetry;
        Button dogLabPrev;
        Button dogLabNext;
        Button dogLabShot;
        Button dogLabClose;
        Button dogLabPause;
        Texture dogLabShown;
        string dogLabFit;
        DogLabLighting dogLabLighting;
        DogLabWeather dogLabWeather;
        DogLabGround dogLabGround;
        DogLabExpression dogLabExpression;
        Vector2 dogLabDragPos;
        bool dogLabDragPanHeight;
        Dialog dgDialog;
        string dgSelected;
        TextField dgName;
        Label dgProblem;
        Button dgAdopt;
        string dgPendingId;
        WorldSession dgSession;
        /// <summary>
        /// A three-argument callback of JObject, bool and string, null until assigned.
        /// </summary>
        Action<JObject, bool, string> dgAnswered;
        Button landDogs;
        VisualElement landDogsDivider;
        Label landDogsCount;
        (TechTree.SkillTreeDefinition, bool, int, int, bool, int, bool, bool, bool, int) landDogsKey;
        bool landDogsBuilt;
        Dialog dlDialog;
        bool dgCaptureFake;
        string dgCaptureName;
        VisualElement failureNotice;
        Label failureNoticeText;
        bool failureNoticeWanted;
        string failureNoticeMeasuredText;
        /// <summary>
        /// Public 0.8 seconds, the same value as UnlockHoldSeconds but a separate constant.
        /// </summary>
        public const float ShowAfter = 0.8f;
        const float FocusFadeIn = 0.3f;
        const float FocusBreath = 1.6f;
        public const float FocusReturnSeconds = 2.2f;
        const float FocusNearest = 20f;
        /// <summary>
        /// A public margin of 0.03, a small share rather than a point size.
        /// </summary>
        public const float FocusSeenMargin = 0.03f;
        /// <summary>
        /// Public 15, far longer than the other focus timings.
        /// </summary>
        public const float SideHold = 15f;
        const float FocusEdgeGap = 6f;
        const float FocusFloat = 6f;
        const float FocusSearchStep = 8f;
        Button focusArrow;
        /// <summary>
        /// An array that is null until created; its elements can be null separately.
        /// </summary>
        FocusChevron[] focusChevrons;
        FocusSide focusSide;
        float focusShownAt;
        float focusCheckAt;
        float focusPlaceAt;
        float focusSize;
        Vector3 focusPlacedFor;
        string focusHidden;
        (int, string, int, TutorialGuide.YardGoal?) focusArrowKey;
        string focusHold;
        const float DesktopFocusArrow = 72f;
        /// <summary>
        /// PortraitMinHeight (44) sits below PortraitMaxHeight (120).
        /// </summary>
        public const float PortraitMaxHeight = 120f;
        public const float PortraitMinHeight = 44f;
        /// <summary>
        /// Two shares, 0.5 here and PortraitWideShare at 0.65, with the wide one the larger.
        /// </summary>
        public const float PortraitShare = 0.5f;
        public const float PortraitMinText = 120f;
        public const float PortraitMinTitle = 110f;
        public const float PortraitWideShare = 0.65f;
        const float PortraitGap = 6f;
        VisualElement followPortrait;
        VisualElement titleRow;
        Rect portraitRect;
        /// <summary>
        /// Private, unlike the public class-name constants, so only this class refers to it.
        /// </summary>
        const string CornerClass = "fr5-corner";
        /// <summary>
        /// A bar width of 450, well below Frame5DecorPhoneNeeds at 692.
        /// </summary>
        const float Frame5DecorBarWidth = 450f;
        const float PlankPast = 7f;
        const float PlankOverDisc = 9f;
        const float PlankUnderWords = 2f;
        VisualElement fr5VerbPlank;
        /// <summary>
        /// A dictionary lookup through its indexer throws KeyNotFoundException for a missing key,
        /// while TryGetValue returns false instead.
        /// </summary>
        Dictionary<string, Rect> fr5VerbPlaces;
        VisualElement fr5Strip;
        VisualElement fr5StripCap;
        PlantRow fr5VerbRow;
        RoundButton fr5TurnLeft;
        RoundButton fr5TurnRight;
        InterfaceLayout.Insets fr5Safe;
        RoundButton fr5Assign;
        Label fr5BrushSize;
        Dictionary<string, Rect> fr5Places;
        VisualElement fr5MenuBox;
        VisualElement fr5DoneBox;
        Rect fr5PlantColumn;
        float fr5PlantBottom;
        Surface fr5FollowSurface;
        Surface fr5ShooSurface;
        Surface fr5InfoSurface;
        Surface fr5AnimalSurface;
        bool fr5FollowWanted;
        bool fr5ShooWanted;
        bool fr5InfoWanted;
        bool fr5AnimalWanted;
        string fr5EasedHex;
        Surface fr5VerbRowSurface;
        bool fr5VerbRowWanted;
        bool fr5TurnRightUnderChip;
        bool fr5BrushUnderChip;
        bool fr5TurnRightOutOfChip;
        Surface fr5TurnRightSurface;
        Dictionary<string, Rect> fr5TutorialPlaces;
        string fr5TutorialPileKey;
        /// <summary>
        /// A glide step of 0.25 and a glide time of 0.45 seconds.
        /// </summary>
        const float PileGlideStep = 0.25f;
        const float PileGlideSeconds = 0.45f;
        public const string LineMarkClass = "verb-line-mark";
        VisualElement fr5LineMark;
        public const string HexPlusClass = "fr5-hex-plus";
        Surface fr5BrushSurface;
        bool fr5BrushAside;
        RoundButton fr5DecorSheetClose;
        Surface fr5DecorSheetSurface;
        VisualElement fr5DecorSheet;
        VisualElement fr5DecorSheetTabs;
        VisualElement fr5DecorPagesEnd;
        VisualElement frDecorBarRow;
        VisualElement frDecorSpacer;
        VisualElement frDecorTools;
        VisualElement frDecorTabRow;
        VisualElement frDecorNamedTab;
        VisualElement frDecorCatalogMark;
        ScrollView fr5DecorPages;
        Button frDecorLetGo;
        Button fr5DecorSheetSeeds;
        Button frDecorSeedsTab;
        Label frDecorRestWord;
        bool fr5DecorSheetShown;
        bool fr5DecorationsWanted;
        bool fr5DecorD;
        string fr5DecorBarState;
        string fr5DecorLitTab;
        DecorTileKey? fr5DecorChosenTile;
        float fr5ScreenHeight;
        float fr5DecorTabsWidth;
        bool fr5DecorRoomy;
        string fr5DecorTurnTo;
        /// <summary>
        /// The tablet need (840) is larger than the phone need (692).
        /// </summary>
        const float Frame5DecorTabletNeeds = 840f;
        const float Frame5DecorPhoneNeeds = 692f;
        RoundButton fr5Decorations;
        Surface fr5DecorationsSurface;
        /// <summary>
        /// Internal float of 7, visible only within this assembly.
        /// </summary>
        internal const float BeamFringe = 7f;
        VisualElement fr5Edges;
        FrameBand fr5Band;
        public const float HexDetailTabHeight = 36f;
        /// <summary>
        /// A touch size of 44 against the 36 of HexDetailTabHeight; the inset of 14 is private.
        /// </summary>
        public const float HexDetailTabTouch = 44f;
        const float HexDetailTabInset = 14f;
        Button fr5HexTab;
        VisualElement fr5HexTabPlate;
        Label fr5HexTabWord;
        HexTabIcon fr5HexTabIcon;
        bool fr5HexTabShown;
        bool fr5HexTabBack;
        bool fr5HexTabWanted;
        Surface fr5HexTabSurface;
        /// <summary>
        /// Public static delegate hooks: any code may assign them, they stay null until someone
        /// does, and every Hud shares the same ones.
        /// </summary>
        public static Func<bool> HexDetailWeedable;
        public static Action HexDetailPulseWeeds;
        /// <summary>
        /// Public hint text for the weed disc.
        /// </summary>
        public const string WeedHintText = "Hold a tuft, then pull it up";
        /// <summary>
        /// Milliseconds as a long: 3000 ms is 3 s, the same as TendHintMilliseconds.
        /// </summary>
        const long WeedHintMilliseconds = 3000L;
        RoundButton fr5WeedDisc;
        Label fr5WeedHint;
        bool fr5WeedWanted;
        Surface fr5WeedSurface;
        IVisualElementScheduledItem fr5WeedHintHide;
        /// <summary>
        /// More public static hooks, shared by every Hud; a null Func or Action throws
        /// NullReferenceException when invoked.
        /// </summary>
        public static Func<bool> HexDetailGuardWork;
        public static Func<bool> HexDetailGuardAffordable;
        public static Func<string> HexDetailGuardCost;
        public static Func<Vector2, float, bool> HexDetailBeginGuardDrag;
        public static Action<Vector2, float> HexDetailMoveGuardDrag;
        public static Action HexDetailEndGuardDrag;
        RoundButton fr5GuardDisc;
        bool fr5GuardWanted;
        Surface fr5GuardSurface;
        public static Func<bool> HexDetailMulchable;
        public static Func<string> HexDetailArmMulch;
        public static Func<bool> HexDetailMulchArmed;
        RoundButton fr5MulchDisc;
        Label fr5MulchHint;
        bool fr5MulchWanted;
        Surface fr5MulchSurface;
        IVisualElementScheduledItem fr5MulchHintHide;
        VisualElement fr5Pill;
        VisualElement fr5Stock;
        VisualElement fr5PillEdge;
        LevelRing fr5PersonRing;
        Label fr5PersonLevel;
        Label fr5PersonCount;
        VisualElement fr5PersonWords;
        VisualElement fr5PersonPoints;
        bool fr5PersonRingShown;
        Button fr5WoodSwitch;
        Button fr5CompostSwitch;
        VisualElement fr5WoodPill;
        VisualElement fr5CompostPill;
        SwitchMarks fr5WoodMarks;
        SwitchMarks fr5CompostMarks;
        Button fr5StockHandle;
        VisualElement fr5StockHandleTab;
        VisualElement fr5StockHandleJoint;
        VectorIcon fr5HandleLeft;
        VectorIcon fr5HandleLeftOutline;
        VectorIcon fr5HandleRight;
        VectorIcon fr5HandleRightOutline;
        /// <summary>
        /// Nullable, where null means the folded state is not yet known, before any stored or
        /// chosen value applies.
        /// </summary>
        bool? fr5StockFolded;
        bool fr5StockRunning;
        float fr5StockOpenWidth;
        float fr5StockFoldedWidth;
        float fr5StockSlide;
        float fr5HandleSlide;
        float fr5HandleTabSlide;
        /// <summary>
        /// StockFoldedKeyForTest repeats this same text as its own literal, so changing one without
        /// the other makes them differ.
        /// </summary>
        const string StockFoldedKey = "frame5-stock-folded";
        VisualElement fr5ExtrasDivider;
        VisualElement fr5DogsItem;
        Button fr5Dogs;
        Label fr5DogsCount;
        bool fr5DogsShown;
        float fr5DogsSlide;
        VisualElement fr5MapItem;
        Button fr5Map;
        bool fr5MapShown;
        float fr5MapSlide;
        /// <summary>
        /// A public copy of StockFoldedKey's text; keep both strings identical.
        /// </summary>
        public const string StockFoldedKeyForTest = "frame5-stock-folded";
        (IReadOnlyList<FrameOutline.Section>, Rect) planetMenuFor;
        Vector2 planetMenuAt;
        /// <summary>
        /// 0.15 seconds and 10 points for the list slide.
        /// </summary>
        const float ListSlideSeconds = 0.15f;
        const float ListSlidePoints = 10f;
        VisualElement fr5List;
        ScrollView fr5ListRows;
        Label fr5ListSortValue;
        Label fr5AssignWord;
        VisualElement fr5ListHeader;
        VisualElement fr5ListHeaderSpace;
        VisualElement fr5ListNotch;
        VisualElement fr5ListBar;
        Button fr5ListSort;
        Button fr5ListEmpty;
        Button fr5ListClose;
        Frame5Shape fr5ListCloseShape;
        VisualElement fr5PouchStrip;
        PouchRows frPouchRows;
        RoundButton frPouchSwap;
        Surface fr5ListSurface;
        string fr5ListKey;
        Action fr5ListReturn;
        bool fr5ListOpen;
        bool fr5ListSliding;
        bool fr5ListScrollToTarget;
        float fr5ListShownPart;
        Rect fr5ListPlaced;
        float fr5ListRowFit;
        string fr5ListOrderKey;
        int fr5ListOpens;
        /// <summary>
        /// HashSet fields are null until created; a HashSet keeps each string once, so adding a
        /// duplicate changes nothing.
        /// </summary>
        HashSet<string> fr5CaptureCarried;
        HashSet<string> fr5ListTestHide;
        /// <summary>
        /// The sort constants are 1, 2 and 3, while fr5ListSortIndex defaults to 0, which matches
        /// none of them.
        /// </summary>
        const int ListSortByName = 1;
        const int ListSortBySeeds = 2;
        const int ListSortByKind = 3;
        int fr5ListSortIndex;
        Label fr5ListNameProbe;
        string fr5ListNamesKey;
        bool fr5CloseQueued;
        public const float ListHeaderGap = 8f;
        /// <summary>
        /// Public 0.5 seconds, the same value as HoldSeconds but declared apart.
        /// </summary>
        public const float ThreeFingerSeconds = 0.5f;
        /// <summary>
        /// 44, the same as HexDetailTabTouch, TopRowHeight and TendMarkerTouch, though each is its
        /// own constant.
        /// </summary>
        const float RoomHeader = 44f;
        RoundButton skRoomBack;
        bool threeFingersDown;
        float threeFingersAt;
        VisualElement fr5AssignPlate;
        Frame5Shape fr5AssignShape;
        Surface fr5AssignSurface;
        bool fr5AssignListWas;
        Dictionary<string, Rect> fr5RestPlaces;
        Button fr5Tracker;
        VisualElement fr5TrackerBar;
        VisualElement fr5CoachBar;
        Label fr5CoachTitle;
        Label fr5CoachCount;
        Label fr5TrackerStep;
        Label fr5TrackerTitle;
        VisualElement fr5TrackerWords;
        VisualElement fr5TrackerSteps;
        VisualElement fr5TrackerArrow;
        VisualElement fr5CoachArrow;
        VisualElement fr5HexArrow;
        Label fr5TrackerBarTitle;
        Surface fr5TrackerSurface;
        bool fr5TrackerWanted;
        bool fr5HexOpen;
        bool fr5MissionBefore;
        bool fr5MissionComesBack;
        bool fr5BlockBusyWas;
        bool fr5NewMissionOverBar;
        bool fr5NewMissionBarDecided;
        bool fr5NewMissionOverPile;
        bool fr5NewMissionPileDecided;
        bool fr5AccordionDue;
        /// <summary>
        /// Public radius of 12 and inset of 8.
        /// </summary>
        public const float AccordionRadius = 12f;
        public const float AccordionInset = 8f;
        public const string GlassDiscClass = "glass-disc";
        public const string GlassEdgeClass = "glass-edge";
        GlassTone glassTone;
        bool glassOn;
        bool seeThroughMenusOn;
        float glassSweepAt;
        Button graphicsToggle;
        Button graphicsRestore;
        VisualElement graphicsPanel;
        /// <summary>
        /// An array of rows, null until built.
        /// </summary>
        VisualElement[] graphicsTimeRows;
        Toggle graphicsFieldSwitch;
        ScrollView graphicsScroll;
        Button testMapsEntry;
        Button graphicsMapFold;
        RoundButton graphicsMapLeave;
        Dialog testMapsDialog;
        VisualElement graphicsMapPanel;
        VisualElement graphicsMapList;
        Label graphicsMapStatus;
        Label graphicsMapCurrent;
        Label graphicsMapLook;
        Surface graphicsMapSurface;
        (bool, bool, string, int, string, string, bool, (bool, bool, bool)) graphicsMapState;
        bool graphicsMapDismissed;
        bool graphicsMapArrivalPending;
        bool graphicsMapListHiddenForTest;
        string graphicsMapProblemToasted;
        OverlayStack.Entry graphicsMapDesktopEntry;
        OverlayStack.Entry graphicsMapTouchEntry;
        /// <summary>
        /// A toast room of 60 and a desktop list minimum of 80.
        /// </summary>
        const float GraphicsMapToastRoom = 60f;
        const float GraphicsMapListLeastDesktop = 80f;
        VisualElement sbGraphChips;
        VisualElement sbGraphTiles;
        VisualElement sbGraphCard;
        DropdownField sbGraphType;
        DropdownField sbGraphPeriod;
        Label sbGraphScopeNote;
        Label sbGraphSummary;
        Label sbGraphStatus;
        HistoryChart sbChart;
        /// <summary>
        /// A nullable Window, where null means no window is held.
        /// </summary>
        HistoryCache.Window? sbWindow;
        RangeBrush sbBrush;
        HistoryChart sbBrushChart;
        GraphView sbShownGraph;
        List<string> sbShownMetrics;
        int sbGraphRevision;
        bool sbGraphActive;
        bool sbGraphLoading;
        bool sbGraphSessionSeen;
        float sbNextGraphRefresh;
        WorldSession sbGraphSession;
        /// <summary>
        /// A long generation counter, wider than the int counters elsewhere, so it is far from
        /// overflow.
        /// </summary>
        long sbGraphGeneration;
        /// <summary>
        /// "Custom" as fixed period text.
        /// </summary>
        const string CustomPeriod = "Custom";
        /// <summary>
        /// A double holding a duration in milliseconds, by its name.
        /// </summary>
        double sbBrushUpdateMs;
        HistoryCache.View sbShownView;
        Toggle freezeGrowth;
        Label freezeGrowthNote;
        Label growthFrozenBadge;
        bool? freezeGrowthWanted;
        float freezeGrowthWantedAt;
        /// <summary>
        /// Public job bar sizes: 56 wide and 6 high.
        /// </summary>
        public const float JobBarWidth = 56f;
        public const float JobBarHeight = 6f;
        /// <summary>
        /// JobBarLift (2.4) and JobBarFenceLift (1.8) are separate values.
        /// </summary>
        public const float JobBarLift = 2.4f;
        public const float JobBarFenceLift = 1.8f;
        VisualElement razeConfirm;
        VisualElement jobBarLayer;
        Label razeConfirmTitle;
        Marquee razeConfirmRazed;
        Button razeConfirmInfo;
        Button razeOk;
        Button razeEverything;
        Label razeCancelText;
        Label razeCancelKey;
        Label razeOkKey;
        Label razeEverythingKey;
        bool jobsBound;
        /// <summary>
        /// A public instance bool that starts false; other code holding the Hud can set it.
        /// </summary>
        public bool JobBarsOff;
        /// <summary>
        /// Fixed button text.
        /// </summary>
        const string RazeCancelLabel = "Cancel";
        const string RazeYesLabel = "Yes, Raze";
        const string RazeEverythingLabel = "Everything";
        VisualElement jobQueue;
        VisualElement jobQueueRows;
        Label jobQueueTitle;
        Button jobQueueStopAll;
        /// <summary>
        /// Public int of 10.
        /// </summary>
        public const int StopAsksAbove = 10;
        public const float PouchShakeSeconds = 0.35f;
        /// <summary>
        /// XpFloatSeconds (1.4) is public while the rise (34) and the cap (8) are private.
        /// </summary>
        public const float XpFloatSeconds = 1.4f;
        const float XpFloatRise = 34f;
        const int MaxXpFloats = 8;
        /// <summary>
        /// A public one-second value, kept beside growthXpLookAt.
        /// </summary>
        public const float GrowthXpLookSeconds = 1f;
        float growthXpLookAt;
        SiteData growthXpSite;
        /// <summary>
        /// A string-to-string delegate, null until assigned.
        /// </summary>
        Func<string, string> growthXpStatusOf;
        VisualElement desktopTopBar;
        float keyboardRoom;
        VisualElement keyboardLayer;
        float keyboardLift;
        VisualElement keyboardShrunk;
        /// <summary>
        /// A threshold of 240.
        /// </summary>
        const float KeyboardShortBelow = 240f;
        /// <summary>
        /// Unity's on-screen keyboard handle; TouchScreenKeyboard.isSupported reports whether the
        /// platform offers one.
        /// </summary>
        TouchScreenKeyboard dialogKeyboard;
        Label landTitle;
        Label hexTotal;
        Label plantTotal;
        Label landLevel;
        Label landXp;
        Label landSkillsCount;
        Label moreStatsTriangle;
        VisualElement landPlayer;
        VisualElement landSkillsPoints;
        VisualElement landSeparator;
        VisualElement landStats;
        VisualElement landTrends;
        LevelRing landRing;
        Button landSkills;
        Button moreStatsButton;
        ResourceRowParts landResources;
        TrendList desktopTrends;
        string landStatsKey;
        bool moreStatsOpen;
        bool landRingShown;
        bool landHasStats;
        VisualElement packDetail;
        /// <summary>
        /// A public static string shared by every Hud.
        /// </summary>
        public static string PackDetailForTest;
        const string PlantDetailKey = "plant-detail";
        /// <summary>
        /// 0.3 seconds, the same as FocusFadeIn.
        /// </summary>
        const float PhotoFade = 0.3f;
        /// <summary>
        /// A public share of 0.8.
        /// </summary>
        public const float PhotoEntryWordsShare = 0.8f;
        /// <summary>
        /// The trailing "…" is one ellipsis character, not three full stops.
        /// </summary>
        const string PhotoEntryWords = "Freezing time for a photo…";
        const string PhotoSelectFolder = "Select Folder…";
        VisualElement photoLayer;
        VisualElement photoGrid;
        VisualElement photoBox;
        VisualElement photoBoxBody;
        VisualElement photoHint;
        VisualElement photoSeparator;
        VisualElement photoVeil;
        VisualElement photoAsk;
        VisualElement photoToastBox;
        Label photoWords;
        Label photoToast;
        Button photoToastAction;
        Button photoButton;
        Button photoTake;
        Button photoOptions;
        Toggle photoGridToggle;
        RoundButton fr5Photo;
        Surface fr5PhotoSurface;
        Surface photoSurface;
        bool fr5PhotoWanted;
        bool photoBusy;
        bool photoReturnPouch;
        bool photoReturnDecor;
        bool photoGridOn;
        bool photoBoxMinimized;
        bool photoWordsLarge;
        /// <summary>
        /// Nullable, where null means no layout kind has been recorded for the photo layer.
        /// </summary>
        InterfaceLayout.Kind? photoLayerLayout;
        /// <summary>
        /// Coroutine handles can be passed to StopCoroutine. Unity also stops a MonoBehaviour's
        /// coroutines when its GameObject is deactivated, though not when only the component is
        /// disabled.
        /// </summary>
        Coroutine photoBlend;
        PhotoShot photoPending;
        Slider photoLens;
        Slider photoExposure;
        DropdownField photoSaveTo;
        int photoHideCount;
        /// <summary>
        /// Public key text.
        /// </summary>
        public const string PhotoPickedKey = "photo.picked";
        bool photoPickingFolder;
        /// <summary>
        /// A probe size of 40.
        /// </summary>
        const float PhotoWordsProbeSize = 40f;
        TimelapseStage timelapseStage;
        VisualElement photoTimelapseRow;
        Button photoTimelapse;
        Button photoTimelapseList;
        VisualElement timelapseLayer;
        VisualElement timelapsePlaceBar;
        VisualElement timelapsePanel;
        VisualElement timelapseWordsBox;
        VisualElement timelapseMarker;
        VisualElement timelapseMarkerRing;
        VisualElement timelapseMarkerStem;
        Label timelapseHourText;
        Vector2 timelapseMarkerTip;
        bool timelapseMarkerShown;
        Color timelapseMarkerColor;
        /// <summary>
        /// Marker sizes: a 26 disc, a 9 stem and a 2 gap.
        /// </summary>
        const float TimelapseMarkerDisc = 26f;
        const float TimelapseMarkerStemHeight = 9f;
        const float TimelapseMarkerGap = 2f;
        bool timelapseFramesRunning;
        /// <summary>
        /// One frame per second, which is 1 s between frames.
        /// </summary>
        const float TimelapsePlaybackFps = 1f;
        /// <summary>
        /// A 0.5 s list poll, twice a second.
        /// </summary>
        const float TimelapseListPollSeconds = 0.5f;
        const float TimelapseSavePollSeconds = 0.2f;
        /// <summary>
        /// At the 0.2 s save poll spacing, a 5 s maximum allows 25 polls.
        /// </summary>
        const float TimelapseSaveWaitMaxSeconds = 5f;
        VisualElement timelapseModalScrim;
        VisualElement timelapseListPanel;
        Label timelapseListCount;
        ScrollView timelapseListScroll;
        VisualElement timelapseRemoveBox;
        Label timelapseRemoveTitle;
        Label timelapseRemoveNote;
        Button timelapseRemoveYes;
        Button timelapseRemoveCancel;
        VisualElement timelapseSaveAsk;
        VisualElement timelapseViewer;
        Label timelapseViewerTitle;
        VisualElement timelapseViewerStage;
        VisualElement timelapseViewerImage;
        Button timelapseViewerPlay;
        Button timelapseViewerPrev;
        Button timelapseViewerNext;
        SliderInt timelapseViewerScrub;
        Label timelapseViewerCounter;
        bool timelapseListOpen;
        bool timelapseViewerOpen;
        bool timelapseRemoveOpen;
        bool timelapseSaveAskOpen;
        bool timelapseSavingVideo;
        bool timelapseViewerPlaying;
        /// <summary>
        /// Int generation counters that wrap past int.MaxValue in the default unchecked context.
        /// </summary>
        int timelapseViewerIndex;
        int timelapseViewerGeneration;
        int timelapseThumbGeneration;
        int timelapseSaveGeneration;
        float timelapseViewerNextAt;
        bool timelapseLastEncoding;
        string timelapseListSignature;
        TimelapseListEntry timelapsePendingRemove;
        TimelapseListEntry timelapsePendingSave;
        TimelapseListEntry timelapseViewerEntry;
        /// <summary>
        /// A list of frame records, null until loaded.
        /// </summary>
        List<TimelapseStore.FrameRecord> timelapseViewerFrames;
        /// <summary>
        /// A Texture2D created in script is not freed by garbage collection; its native memory
        /// stays until it is destroyed or assets are unloaded.
        /// </summary>
        Texture2D timelapseViewerTexture;
        /// <summary>
        /// Coroutine handles; the GameObject's deactivation stops their coroutines as well.
        /// </summary>
        Coroutine timelapseListPoll;
        Coroutine timelapseViewerRoutine;
        VisualElement landMapDivider;
        Button landMap;
        Dialog pmDialog;
        VisualElement pmPicture;
        VisualElement pmFlags;
        Button pmTakeDown;
        PlanMapPictures.Picture pmShown;
        int pmPicked;
        int pmDragging;
        bool pmMoved;
        Vector2 pmDownAt;
        string pmFlagsKey;
        IVisualElementScheduledItem pmRefresh;
        /// <summary>
        /// A tap slop of 8, much smaller than the flag reach of 22.
        /// </summary>
        const float PlanMapTapSlop = 8f;
        const float PlanMapFlagReach = 22f;
        /// <summary>
        /// Pin height of 32, with a cloth of 22 by 16.
        /// </summary>
        const float PlanMapPinHeight = 32f;
        const float PlanMapClothWidth = 22f;
        const float PlanMapClothHeight = 16f;
        /// <summary>
        /// A hex reach of 4.5, far smaller than the point-sized reaches above it.
        /// </summary>
        const float PlanMapHexReach = 4.5f;
        VisualElement slowNotice;
        Label slowNoticeText;
        bool slowNoticeShown;
        Dialog feedbackDialog;
        TextField feedbackName;
        TextField feedbackEmail;
        TextField feedbackText;
        VisualElement feedbackAttachments;
        VisualElement feedbackDetails;
        Label feedbackStatus;
        Label feedbackSize;
        Button feedbackSubmit;
        Button feedbackDetailsToggle;
        bool feedbackBusy;
        bool feedbackDraftChanged;
        float nextDraftSave;
        string feedbackServerFolder;
        /// <summary>
        /// Public static overrides shared by every Hud and null unless assigned.
        /// </summary>
        public static Func<string, string[]> FeedbackPickerOverride;
        bool feedbackShooting;
        public static Action<string> FeedbackOpenFolderOverride;
        /// <summary>
        /// Internal notice keys in the colon style.
        /// </summary>
        internal const string FeedbackSubmitNoticeKey = "feedback:submit";
        internal const string FeedbackScreenshotNoticeKey = "feedback:screenshot";
        float feedbackNoticeClearAt;
        /// <summary>
        /// MinPanelScale (0.6) sits below MaxPanelScale (2.5).
        /// </summary>
        public const float MinPanelScale = 0.6f;
        public const float MaxPanelScale = 2.5f;
        /// <summary>
        /// A public tray height share of 0.4.
        /// </summary>
        public const float TrayHeightShare = 0.4f;
        /// <summary>
        /// Dotted key text with the same prefix style as MissionChipKey.
        /// </summary>
        public const string DevBarScaleKey = "Torlavex.DevBarScale";
        VisualElement workspace;
        Resizable dragging;
        Vector2 dragAnchor;
        Vector2 dragStart;
        float dragStartScale;
        bool dragMoved;
        VisualElement lastPress;
        bool lastPressDragged;
        Resizable resetAtRelease;
        /// <summary>
        /// A drag threshold of 3, smaller than HoldSlopPoints at 10.
        /// </summary>
        const float DragThreshold = 3f;
        VisualElement edgeHovered;
        /// <summary>
        /// Public gap of 4.
        /// </summary>
        public const float DevBarGap = 4f;
        string columnPanelApplied;
        /// <summary>
        /// Unregistering a UI Toolkit callback needs the same delegate instance that was
        /// registered. Keeping it in a field makes that possible, where a fresh lambda would not
        /// match.
        /// </summary>
        EventCallback<GeometryChangedEvent> dialogLaidOut;
        VisualElement restChip;
        Button restButton;
        Label restHint;
        Surface restSurface;
        /// <summary>
        /// An interface reference, with the same non-Unity null behaviour as bootstrap.
        /// </summary>
        IRestSit rest;
        OverlayStack.Entry touchRest;
        float nextRestScan;
        /// <summary>
        /// "(T)" is only text in the label; the desktop and touch words differ only by that part.
        /// </summary>
        const string DesktopSitWord = "Sit Down (T)";
        const string TouchSitWord = "Sit Down";
        /// <summary>
        /// A gap of 8 below.
        /// </summary>
        const float SeatedBottomGap = 8f;
        float restHeightSet;
        RibbonStrip deskRibbon;
        RibbonStrip touchRibbon;
        VisualElement roundSheet;
        RoundButton roundSheetLocked;
        bool sandstoneNight;
        Dialog sbDialog;
        ScrollView sbScroll;
        StyleSheet sbStyles;
        VisualElement sbBox;
        VisualElement sbHeader;
        VisualElement sbHero;
        VisualElement sbHeroPhoto;
        VisualElement sbStationRow;
        VisualElement sbWorkspace;
        VisualElement sbStorage;
        VisualElement sbData;
        Label sbTitle;
        Label sbUnavailable;
        Label sbStartStatus;
        RoundButton sbClose;
        Button sbStartRetry;
        DropdownField sbSort;
        /// <summary>
        /// An int request counter, with sbGeneration beside it as a long.
        /// </summary>
        int sbStartRequest;
        WorldSession sbSession;
        long sbGeneration;
        bool sbSessionSeen;
        /// <summary>
        /// The parent id held as text.
        /// </summary>
        const string SbParent = "seed-bank";
        /// <summary>
        /// A bench least width of 805.
        /// </summary>
        const float SbBenchLeastWidth = 805f;
        string sbRegionName;
        VisualElement sbAccessionLayer;
        ScrollView sbAccessionList;
        Label sbAccessionCount;
        Button sbAccessionClose;
        string sbAccessionKey;
        VisualElement sbProjectNotice;
        Label sbProjectNoticeText;
        Button sbProjectNoticeRetry;
        WorldSession sbProjectSession;
        long sbProjectGeneration;
        int sbProjectAttempts;
        float sbProjectNextAt;
        float sbProjectDeadline;
        bool sbProjectRunning;
        bool sbProjectInFlight;
        string sbProjectMessage;
        WorldSession sbProjectDoneSession;
        long sbProjectDoneGeneration;
        bool sbProjectNoticeWanted;
        /// <summary>
        /// Type text in dotted form.
        /// </summary>
        const string SbCancelType = "seed.process.cancel";
        /// <summary>
        /// A dotted key, separate from SbCancelType.
        /// </summary>
        const string SbNoAskKey = "seedBank.discardNoAsk";
        VisualElement sbBench;
        VisualElement sbBenchList;
        VisualElement sbBenchJobList;
        VisualElement sbProcessX;
        VectorIcon sbProcessMark;
        Label sbBenchEmpty;
        Label sbProcessLabel;
        Label sbStorageCount;
        Button sbProcessButton;
        SbBenchJob sbEffect;
        float sbEffectStart;
        float sbNextShuffle;
        int sbDingRun;
        int sbFlips;
        bool sbRunContinues;
        bool sbBenchSeen;
        bool sbBenchRunning;
        /// <summary>
        /// A lead of 0.35 and a leave of 0.3.
        /// </summary>
        const float SbDingLead = 0.35f;
        const float SbLeave = 0.3f;
        /// <summary>
        /// Static fill textures shared by every Hud; each compares equal to null once its Unity
        /// object is destroyed.
        /// </summary>
        static Texture2D sbCleaningFill;
        static Texture2D sbDryingFill;
        static Texture2D sbDoneFill;
        /// <summary>
        /// A default of 20 for storage.
        /// </summary>
        const int SbStorageDefault = 20;
        VisualElement sbStorageTools;
        VisualElement sbStorageToolsPlace;
        VisualElement sbStorageList;
        Label sbStorageEmpty;
        Button sbManagePouch;
        Button sbWithdrawSelected;
        Label sbManageDelta;
        VisualElement sbShine;
        IVisualElementScheduledItem sbShineRun;
        int sbShines;
        (IReadOnlyDictionary<string, string>, string) sbWithdrawMarks;
        /// <summary>
        /// Static and shared, like the other cached fill textures.
        /// </summary>
        static Texture2D sbShineTexture;
        /// <summary>
        /// Milliseconds as a long: 2400 ms is 2.4 s.
        /// </summary>
        const long SbWithdrawMarkMs = 2400L;
        VisualElement actionGrid;
        VisualElement actionOptions;
        VisualElement selectBox;
        VisualElement pointerHint;
        VisualElement modeRow;
        VisualElement focusRow;
        VisualElement pointerLabel;
        VisualElement razeHolder;
        VisualElement optionsLines;
        VisualElement contextRow;
        VisualElement filterMenu;
        VisualElement menuBackdrop;
        bool menuBackdropPressed;
        Button deselectButton;
        string modeKey;
        string focusKey;
        string filterMenuFor;
        Label actionLine;
        Label pointerLabelText;
        VisualElement razeHome;
        VisualElement deskLineMark;
        /// <summary>
        /// Public class names shared with other types.
        /// </summary>
        public const string FilterCheckClass = "filter-option-check";
        public const string FieldMenuClass = "field-menu";
        /// <summary>
        /// Public row height of 15.
        /// </summary>
        public const float PlantRowHeight = 15f;
        VisualElement plantList;
        VisualElement plantPager;
        Button pagePrevious;
        Button pageNext;
        Marquee actionMarquee;
        Marquee actionTitle;
        Label collectCount;
        int plantPage;
        string plantRowsFor;
        string lastRowPress;
        bool lastRowPressShift;
        /// <summary>
        /// A lift of 44 for ghost labels.
        /// </summary>
        const float GhostLabelLift = 44f;
        VisualElement followChip;
        Label followLabel;
        bool followWanted;
        Dialog shortcutSheet;
        int shortcutSheetOpenedFrame;
        /// <summary>
        /// A gear gap of 3 and a minimum fit of 0.6.
        /// </summary>
        const float EffectGearGap = 3f;
        const float EffectMinFit = 0.6f;
        Dialog reportDialog;
        Button sendShotButton;
        Button recordClipButton;
        Button clipChip;
        Label recordClipLabel;
        Surface clipChipSurface;
        bool reportGrabbing;
        bool hoverBeforeShot;
        PendingCapture reportCapture;
        TextField reportNote;
        List<Button> reportChoices;
        VisualElement reportPicture;
        MobileReportView mobileReport;
        /// <summary>
        /// Static, so the finished clip and clipMetadata are shared by every Hud and stay set
        /// beyond the life of any one instance.
        /// </summary>
        static ClipRecorder.Result finishedClip;
        static JObject clipMetadata;
        /// <summary>
        /// MobileReportMinZoom (1) and MaxZoom (4) bracket DoubleTapZoom (2.5).
        /// </summary>
        const float MobileReportMinZoom = 1f;
        const float MobileReportMaxZoom = 4f;
        const float MobileReportDoubleTapZoom = 2.5f;
        /// <summary>
        /// A slide duration of 0.24 seconds.
        /// </summary>
        const float MobileReportSlideDuration = 0.24f;
        /// <summary>
        /// Internal notice keys in the colon style.
        /// </summary>
        internal const string CaptureReportCaptureNoticeKey = "capture-report:capture";
        internal const string CaptureReportSaveNoticeKey = "capture-report:save";
        /// <summary>
        /// 15 seconds for a one-shot capture notice.
        /// </summary>
        const float OneShotCaptureNoticeSeconds = 15f;
        float captureNoticeClearAt;
        /// <summary>
        /// Public static quit hooks; null unless assigned, and ConfirmWindowQuitForTest's null is
        /// distinct from true or false.
        /// </summary>
        public static Action QuitAppForTest;
        public static bool? ConfirmWindowQuitForTest;
        /// <summary>
        /// A delegate returning a bool paired with another Func&lt;bool&gt;, null until set.
        /// </summary>
        public static Func<(bool, Func<bool>)> TopQuitScreen;
        static bool quitConfirmed;
        /// <summary>
        /// A static MonoBehaviour reference: once its object is destroyed, Unity's overloaded
        /// equality makes it compare equal to null even though the reference remains.
        /// </summary>
        static Hud activeHud;
        public const string QuitLabel = "Quit Game";
        public const string QuitQuestionTitle = "Quit Cylenex?";
        /// <summary>
        /// TechTree is the alias set up in the using directives, so the type here is
        /// Torlavex.UI.TechTree.ISkillTreeSource.
        /// </summary>
        TechTree.ISkillTreeSource skillSource;
        Dialog skDialog;
        Surface skSurface;
        StyleSheet skStyles;
        VisualElement skBox;
        VisualElement skSide;
        VisualElement skProfile;
        VisualElement skPortrait;
        VisualElement skPoints;
        VisualElement skDevTools;
        VisualElement skBanner;
        VisualElement skStatus;
        VisualElement skSelector;
        VisualElement skMain;
        VisualElement skTreeArea;
        VisualElement skInfo;
        VisualElement skInfoButton;
        VisualElement skCanvas;
        VisualElement skLines;
        VisualElement skDetailsBody;
        LevelRing skRing;
        bool skRingShown;
        Label skEyebrow;
        Label skTitle;
        Label skLevelText;
        Label skXpText;
        Label skPointsText;
        Label skConfigName;
        Label skBannerText;
        Label skStatusText;
        Button skBannerButton;
        Button skUndo;
        Button skAllOn;
        Button skAllOff;
        Button skUseMine;
        Button skPicture;
        Toggle skEnforce;
        ScrollView skTreeScroll;
        ScrollView skDetails;
        ScrollView skSelectorScroll;
        string skBranch;
        string skSelected;
        string skMessage;
        string skStatusLine;
        string skSignature;
        string skPopId;
        bool skDev;
        bool skPaletteHooked;
        float skBusY;
        /// <summary>
        /// Public 0.8 seconds for the hold, with a 24-point slop.
        /// </summary>
        public const float UnlockHoldSeconds = 0.8f;
        const float UnlockSlopPoints = 24f;
        bool skHoldByKey;
        Vector2 skHoldFrom;
        VisualElement skHoldFill;
        float skHolderWidth;
        float skHolderHeight;
        float skMeasureFont;
        float skSafeBottom;
        float skNameLine;
        Label skMeasure;
        Label skMeasureName;
        VisualElement skMore;
        /// <summary>
        /// Key text for the skills branch.
        /// </summary>
        const string SkillsBranchKey = "skills-branch";
        /// <summary>
        /// Static leaf texture shared by every Hud.
        /// </summary>
        static Texture2D skCartoonLeaf;
        Button frSkills;
        Label skCellLevel;
        Label skCellCount;
        VisualElement skCellPoints;
        VisualElement skCellXp;
        /// <summary>
        /// A public static string shared by every Hud.
        /// </summary>
        public static string ProfileNameForCaptures;
        /// <summary>
        /// Nullable, where null means no scale override.
        /// </summary>
        float? skScaleOverride;
        /// <summary>
        /// SkCardPlate and SkDetailPlate are both 4 but independent.
        /// </summary>
        const float SkCardPlate = 4f;
        /// <summary>
        /// Detail art of 72 against the desktop's 56.
        /// </summary>
        const float SkDetailArt = 72f;
        const float SkDetailArtDesktop = 56f;
        const float SkDetailPlate = 4f;
        const float SkBoxLeast = 240f;
        const float SkCardInset = 14f;
        /// <summary>
        /// A share of 0.8, not a size in points.
        /// </summary>
        const float SkNameLeast = 0.8f;
        const float SkMoreStrip = 16f;
        /// <summary>
        /// Fixed label text.
        /// </summary>
        const string PictureBack = "Use the game's picture";
        const float SkScrollAir = 6f;
        string skScrolledFor;
        /// <summary>
        /// A nullable Vector2, so "not scrolled yet" differs from a scroll to (0,0).
        /// </summary>
        Vector2? skScrolledTo;
        SkillsAsideState skillsAside;
        VisualElement skillsAsideBox;
        Label skillsAsideText;
        int skillsAsideLevel;
        OverlayStack.Entry skillsAsideTouch;
        OverlayStack.Entry skillsAsideDesktop;
        /// <summary>
        /// Separate overlay stacks for touch and desktop.
        /// </summary>
        OverlayStack touchStack;
        OverlayStack desktopStack;
        OverlayStack.Entry touchCoach;
        VisualElement contextColumn;
        /// <summary>
        /// A notice width of 520, with NoticeNarrowest at 280.
        /// </summary>
        const float ProjectNoticeWidth = 520f;
        /// <summary>
        /// A top row of 44.
        /// </summary>
        const float TopRowHeight = 44f;
        const float BandBesideResources = 150f;
        const float NoticeNarrowest = 280f;
        const float ToastOverInset = 4f;
        /// <summary>
        /// ChipWidest (440) and InfoWidth (240).
        /// </summary>
        const float ChipWidest = 440f;
        const float InfoWidth = 240f;
        const float FieldColumnLeast = 160f;
        const float RestRowLeastGap = 2f;
        const float ToastNarrowest = 160f;
        string startMapAsked;
        Dialog startMapDialog;
        Dialog startOverDialog;
        Surface filterSurface;
        Surface debugStripSurface;
        Surface seedBankSurface;
        Surface holdMenuSurface;
        Surface toastSurface;
        Surface failureNoticeSurface;
        Surface growthBadgeSurface;
        Surface followSurface;
        Surface projectNoticeSurface;
        Surface gestureIntroSurface;
        Surface sitePagesSurface;
        Surface planetPagesSurface;
        bool debugStripWanted;
        /// <summary>
        /// Label arrays that are null until built.
        /// </summary>
        Label[] landTallyValues;
        Label[] skTallyValues;
        VisualElement landTallies;
        VisualElement skTallies;
        /// <summary>
        /// A tend pitch of 0.62, not the same as FieldGatePitch.
        /// </summary>
        const float TendPitch = 0.62f;
        const float TendNearest = 3f;
        const float TendGlideSeconds = 0.8f;
        /// <summary>
        /// A marker disc of 30 within a touch size of 44.
        /// </summary>
        const float TendMarkerDisc = 30f;
        const float TendMarkerTouch = 44f;
        const float TendWeedLift = 0.35f;
        const float TendPulseSeconds = 0.7f;
        /// <summary>
        /// Milliseconds as a long: 3000 ms is 3 s.
        /// </summary>
        const long TendHintMilliseconds = 3000L;
        string tendHex;
        /// <summary>
        /// Nullable, where null means no camera view is stored to return to.
        /// </summary>
        CameraView? tendReturn;
        /// <summary>
        /// Typed object, so equality checks use reference equality unless the held type overrides
        /// Equals.
        /// </summary>
        object tendTargetsWorld;
        string tendTargetsHex;
        VisualElement tendMarkers;
        JobVerb? tendPulseVerb;
        Label tendHint;
        IVisualElementScheduledItem tendHintHide;
        Surface tendMarkersSurface;
        Button tendButton;
        VisualElement tendTools;
        VisualElement tendToolButtons;
        Surface tendToolsSurface;
        bool tendToolsWanted;
        bool tendEntryShown;
        /// <summary>
        /// A free pull of 48 points.
        /// </summary>
        const float PullFreePointsTend = 48f;
        ThenNowView thenNow;
        bool thenNowShownWon;
        /// <summary>
        /// Public then-now constants: a split of 0.5, a sweep of 1.2 s and a pause of 0.35 s.
        /// </summary>
        public const float ThenNowRestSplit = 0.5f;
        public const float ThenNowSweepSeconds = 1.2f;
        public const float ThenNowPause = 0.35f;
        /// <summary>
        /// 8 points and 0.6 seconds for a tap.
        /// </summary>
        public const float ThenNowTapPoints = 8f;
        public const float ThenNowTapSeconds = 0.6f;
        VisualElement phoneRoot;
        VisualElement frBottom;
        VisualElement frActions;
        VisualElement frPouch;
        VisualElement frSlots;
        VisualElement frRail;
        VisualElement frTools;
        VisualElement frCompass;
        VisualElement frRaze;
        VisualElement frRazeLines;
        Button frGlobe;
        Button frMenu;
        Button frBrush;
        Button frBank;
        Button frAllSeeds;
        Button frRazeOk;
        Button frRazeAll;
        Button frRazeInfo;
        Label frBrushLabel;
        Label frAllSeedsCount;
        Label frRazeTitle;
        Label frRazeRazed;
        Label fr5RazeYes;
        Button fr5RazeAll;
        RazeRequest fr5RazeArmedFor;
        float fr5RazeArmedAt;
        BrushHexIcon frBrushIcon;
        CompassDial phCompass;
        bool touchActive;
        bool tabletActive;
        bool tabletSizes;
        bool phLandscape;
        string frArrangement;
        string frSlotsKey;
        InterfaceLayout.Insets phSafe;
        VisualElement devPanelHome;
        VisualElement diagnosticsHome;
        int devPanelHomeIndex;
        int diagnosticsHomeIndex;
        /// <summary>
        /// A short-phone threshold of 390.
        /// </summary>
        const float ShortPhoneBelow = 390f;
        /// <summary>
        /// A public int of 5 for the bottom row.
        /// </summary>
        public const int BottomRowMost = 5;
        public const float CellRadius = 7f;
        public const float CellInset = 1.5f;
        public const float PopupInset = 3f;
        /// <summary>
        /// FrameRadius (8.5) equals CellRadius (7) plus CellInset (1.5). The constants are
        /// independent, so changing one does not move the others.
        /// </summary>
        public const float FrameRadius = 8.5f;
        /// <summary>
        /// PopupRadius (10) equals CellRadius (7) plus PopupInset (3), again as independent values.
        /// </summary>
        public const float PopupRadius = 10f;
        VisualElement frResources;
        ResourceRowParts frResourceParts;
        int phSummarySeen;
        int phNoticeSeen;
        float phCorner;
        InterfaceLayout.Insets phContent;
        float frGlobeLeft;
        public const string EdgeFillClass = "fr-edge-fill";
        /// <summary>
        /// A finger gap of 36, a sheet snap of 12 and a sheet clear of 4.
        /// </summary>
        const float FingerGap = 36f;
        const float SheetSnap = 12f;
        const float SheetClear = 4f;
        bool sheetCrowded;
        SheetAnchor holdAnchor;
        VisualElement frPageLayer;
        string pageArrangement;
        Surface pagesSurface;
        /// <summary>
        /// Dotted key text with the same prefix style as DevBarScaleKey.
        /// </summary>
        const string MissionChipKey = "Torlavex.Touch.MissionChip";
        VisualElement frMissionLine;
        VisualElement frMissionNew;
        VisualElement frGraphics;
        VisualElement frGraphicsHead;
        VisualElement frGraphicsBody;
        VisualElement frGraphicsSliders;
        VisualElement frCapture;
        Button frMission;
        Button frWindFollows;
        Button frFreezeCycle;
        Button frGraphicsClose;
        Button frShot;
        Button frRecord;
        Button frHideUi;
        Button frShowUi;
        VisualElement frWeatherRows;
        Label frMissionTitle;
        Label frMissionNewTitle;
        Label frMissionNewSite;
        Label frTimeValue;
        Label frWindValue;
        Label frRecordLabel;
        Label frFps;
        Slider frTimeSlider;
        Slider frWindSlider;
        VectorIcon frRecordIcon;
        /// <summary>
        /// Nullable, where null means the mission chip state is not yet known.
        /// </summary>
        bool? missionChipOn;
        bool frGraphicsOn;
        bool frCaptureOn;
        bool frFpsOn;
        bool frMissionKnown;
        bool frRecordIconStop;
        int frMissionSeen;
        string frMissionSite;
        float touchStateAt;
        /// <summary>
        /// A capture cell of 52 on phone and 60 on tablet.
        /// </summary>
        const float CaptureCellPhone = 52f;
        const float CaptureCellTablet = 60f;
        float captureCellFit;
        Button frCaptureClose;
        /// <summary>
        /// InfoRowsBuilt (8) is twice InfoRowsOld (4).
        /// </summary>
        const int InfoRowsOld = 4;
        const int InfoRowsBuilt = 8;
        int frInfoPerPage;
        int frInfoRowsShown;
        /// <summary>
        /// Defaults to PickingMode.Position, the enum's zero value, until set.
        /// </summary>
        PickingMode frInfoTitlesPicking;
        /// <summary>
        /// A 0.5 second hold with a slop of 10, shorter and tighter than UnlockHoldSeconds (0.8)
        /// and UnlockSlopPoints (24).
        /// </summary>
        const float HoldSeconds = 0.5f;
        const float HoldSlopPoints = 10f;
        VisualElement frInfo;
        VisualElement frInfoTitles;
        VisualElement frInfoRows;
        VisualElement frAnimal;
        VisualElement frHoldMenu;
        VisualElement frHoldBackdrop;
        Label frInfoTitle;
        Label frInfoHint;
        Label frInfoPage;
        Label frInfoMiddle;
        Label frAnimalName;
        Button frInfoPrevious;
        Button frInfoNext;
        Button frAnimalFollow;
        Button frAnimalShoo;
        int frInfoPage0;
        string frInfoOwner;
        bool holdBackdropPressed;
        string frInfoSelectTitle;
        SheetAnchor moveAnchor;
        bool moveSheetShown;
        /// <summary>
        /// Gaps of 5 and 8.
        /// </summary>
        const float InfoHintGap = 5f;
        const float InfoPageGap = 8f;
        int pouchSort;
        string sbLayoutShown;
        VisualElement stickView;
        VisualElement stickRing;
        VisualElement stickRingOutline;
        VisualElement stickKnob;
        FrameStatusLine frToolLine;
        List<string> trendAvailable;
        /// <summary>
        /// 15 seconds by name.
        /// </summary>
        const float TrendRefreshSeconds = 15f;
        float trendsNextAt;
        bool trendsLoading;
        int soilHexes;
        Dialog tutorialsDialog;
        Dialog welcomeDialog;
        bool welcomeDecided;
        VisualElement updateNotice;
        Label updateNoticeText;
        Button updateNoticeOpen;
        string updateNoticeResume;
        bool updateNoticeResumeOpen;
        NoticeHold updateNoticeHoldLogged;
        bool updateNoticeForTest;
        /// <summary>
        /// Public close-button sizes: a disc of 24 and a touch size of 28 on desktop.
        /// </summary>
        public const float CloseXDiscDesktop = 24f;
        public const float CloseXTouchDesktop = 28f;
        /// <summary>
        /// A share of the disc rather than a size; 0.46666667 is a float close to 7/15.
        /// </summary>
        public const float CloseXGlyphShare = 0.46666667f;
        const float BackGlyph = 20f;
        /// <summary>
        /// A share, like CloseXGlyphShare; 0.45454547 is a float close to 5/11.
        /// </summary>
        const float BackGlyphShare = 0.45454547f;
        const float BackDiscDesktop = 48f;
        /// <summary>
        /// Public class names for the close and back controls.
        /// </summary>
        public const string WayXClass = "way-x";
        public const string WayBackClass = "way-back";
        /// <summary>
        /// Public cancel-cross sizes: 26 on desktop and 32 on touch.
        /// </summary>
        public const float CancelCrossDesktop = 26f;
        public const float CancelCrossTouch = 32f;
        const float DesktopBackInset = 16f;
        /// <summary>
        /// Stylesheet reference, null until loaded.
        /// </summary>
        StyleSheet roundStyles;
    }
}
