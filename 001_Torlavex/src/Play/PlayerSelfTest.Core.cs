/*
 * The self-test's core: the tally that every part reports into and the shared numbers the parts
 * use. Check logs one "SelfTest PASS:" or "SelfTest FAIL:" line per check (the lines GuardedSteps
 * builds for steps) and counts the failures that Quit turns into the exit code; Inconclusive logs
 * a check that could not be judged, without failing the run. The input devices are the ones the
 * sections queue synthetic state into; each section adds the device it needs when it is missing.
 * The constants are the numbers the parts share, written from what their callers do with them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Checks that failed so far; Quit exits with 1 when any did.</summary>
        int failures;

        /// <summary>Checks that passed so far.</summary>
        int passes;

        /// <summary>Checks that could not be judged, such as timings of a window that ran too slowly.</summary>
        int inconclusive;

        /// <summary>Set once Finish has run, so the round ends only once.</summary>
        bool finished;

        /// <summary>Set when the run froze the world's animals, so Finish thaws them before quitting.</summary>
        bool frozeAnimals;

        /// <summary>The run plays with touches (-touchLayout) rather than the mouse.</summary>
        bool playTouch;

        /// <summary>The devices the sections queue synthetic input into.</summary>
        Keyboard keyboard;
        Mouse mouse;
        Touchscreen touchscreen;

        /// <summary>The focus test's view and click state (FocusTest).</summary>
        readonly ClickScope sweep = new ClickScope();

        /// <summary>Whether the launch asks for the self-test.</summary>
        public static bool Requested => LaunchArguments.Has("-selfTest");

        /// <summary>Adds the self-test to the bootstrap's object; its Start runs the steps.</summary>
        public static void Attach(SiteBootstrap bootstrap) =>
            bootstrap.gameObject.AddComponent<PlayerSelfTest>().bootstrap = bootstrap;

        /// <summary>
        /// Runs the steps on GuardedSteps' own stack: a step that throws becomes a failed check
        /// with its detail line and the round finishes as usual; each step that ends logs its
        /// pass once.
        /// </summary>
        void Start() => StartCoroutine(GuardedSteps.Run(Steps(), StepFailed, StepEnded));

        void StepFailed(System.Exception error, string path)
        {
            Debug.LogError(GuardedSteps.Detail(path, error));
            Check(false, GuardedSteps.CheckName(path));
            Finish();
        }

        void StepEnded(string path)
        {
            string line = stepPasses.Ended(path);
            if (line != null) Debug.Log(line);
        }

        /// <summary>The sections' own input modes: touches rather than the mouse, per section.</summary>
        bool restTouch, menusTouch, sweepTouch, spaceTouch;

        /// <summary>The tutorial section replays the first run rather than a restart.</summary>
        bool replayingFirstRun;

        /// <summary>What the band section saw: the follow started, growth froze, a notice showed.</summary>
        bool bandFollowStarted, bandFrozeGrowth, bandShowedNotice;

        /// <summary>A render target of the simulated device's size, while one is in use.</summary>
        RenderTexture sizedTarget;

        /// <summary>A modifier key held down with the keys the sections press, if any.</summary>
        Key? heldModifier;

        /// <summary>How long the last tap was held, in seconds.</summary>
        float lastTapHeld;

        /// <summary>How far the feet rose after Space.</summary>
        float spaceRise;

        /// <summary>The player-experience task's counters, its id and title.</summary>
        int uxClicks, uxDrags, uxKeys, uxNotches, uxShot;
        string uxTask, uxTitle;

        /// <summary>The hour slider the lighting sections drag.</summary>
        Slider hourSlider;

        /// <summary>The site -testStallSite stalls in the failed-load start-over steps.</summary>
        internal const string StartOverStuckSite = "ohia-lani";

        /// <summary>The name the ribbon section ties on a tree.</summary>
        internal const string RibbonTestName = "Self-test tree";

        /// <summary>How far, in points, the tags may move against their pins; also a far zoom distance.</summary>
        internal const float LabelCalmLimit = 300f;

        /// <summary>
        /// Records one check: a pass is logged, a failure is logged as an error and counted, so the
        /// run's exit code reports it.
        /// </summary>
        internal void Check(bool passed, string what)
        {
            if (passed)
            {
                passes++;
                Debug.Log("SelfTest PASS: " + what);
            }
            else
            {
                failures++;
                Debug.LogError("SelfTest FAIL: " + what);
            }
        }

        /// <summary>
        /// Records a check that could not be judged, with the reason; it neither passes nor fails the run.
        /// </summary>
        internal void Inconclusive(string what, string why)
        {
            inconclusive++;
            Debug.LogWarning("SelfTest INCONCLUSIVE: " + what + " (" + why + ")");
        }

        /// <summary>
        /// Records a check that is not run here, with the reason; it neither passes nor fails the run.
        /// </summary>
        internal void Skip(string what, string why)
        {
            Debug.Log("SelfTest SKIP: " + what + " (" + why + ")");
        }

        /// <summary>Houses taking less than this many milliseconds never count as too slow.</summary>
        const double HousesFloorMs = 1000;

        /// <summary>The jobs queue's rows before Hud asks to stop them all (Hud.StopAsksAbove); also the frames of a short settle.</summary>
        internal const int HudJobsStopAsksAbove = Hud.StopAsksAbove;

        /// <summary>The layer the follow portrait draws on (FollowPortrait.Layer); also the frames a shot waits after the camera moves.</summary>
        internal const int SwayMaskLayer = 30;

        /// <summary>Escape, as a key number (leaves photo mode, closes the selection); also a count of frames or trees.</summary>
        internal const int RibbonPerfCount = 60;

        /// <summary>R, as a key number (raze); also the width of the photo grid.</summary>
        internal const int PhotoGridWide = 32;

        /// <summary>The height of the photo grid; also the outline edges of a group of hexes.</summary>
        internal const int PhotoGridHigh = 18;

        /// <summary>Digit0, as a key number (Decorate); also the frames a streak settles over.</summary>
        internal const int GrassStreakSettle = 50;

        /// <summary>A frame distance, a wait in seconds and the nearest distance of a far cell.</summary>
        internal const int LevelColourPlantElevation = 12;

        /// <summary>Steps of a traced gesture or spring chain.</summary>
        internal const int PileTraceLines = 20;

        /// <summary>Pixel window of the vegetation shadow comparison.</summary>
        internal const int VegShadowPixelStep = 16;

        /// <summary>A queue length that leaves room.</summary>
        internal const int RoomyQueue = 20;

        /// <summary>Centimetres per metre, and per cent per unit.</summary>
        internal const float ShotPanSpeed = 100f;

        /// <summary>A half: a look's yaw, a short real-time wait, a pinch's end spacing.</summary>
        internal const float CloseLookDown = 0.5f;

        /// <summary>A viewport fraction, a pitch and a moment of stillness.</summary>
        internal const float SwayCalmLevel = 0.3f;

        /// <summary>A fraction of a reach and a height over the foot.</summary>
        internal const float WallStartMeters = 0.8f;

        /// <summary>The longest wait for a view to switch, in seconds; also a far distance.</summary>
        internal const float SwayPopLimit = 30f;

        /// <summary>The tutorial halo's period (TutorialHalo.Period), in seconds.</summary>
        internal const float HighlightPeriod = 1.2f;

        /// <summary>A quarter: a share of a screen, of a peak speed or of a step.</summary>
        internal const float DecorFarMostInOneBin = 0.25f;

        /// <summary>Seconds the weather or a hold is given to settle.</summary>
        internal const float WeatherHoldSeconds = 2f;

        /// <summary>A pitch and a viewport fraction.</summary>
        internal const float GrassStreakRows = 0.4f;

        /// <summary>Seconds a watch runs for.</summary>
        internal const float WatchSeconds = 20f;

        /// <summary>The slack of a height or pitch that may have changed.</summary>
        internal const float DecorFarMostChanged = 0.05f;

        /// <summary>The seasons' day turn (SiteSeasons.DayTurnSeconds); also a near distance in metres.</summary>
        internal const float SkyDayTurnSeconds = 20f;

        /// <summary>One and a half: a step limit, a tolerance in points, a scale.</summary>
        internal const float FallFrameStepLimit = 1.5f;

        /// <summary>An upper ratio of a reach, and a pitch.</summary>
        internal const float FallFrameMedianLimit = 1.25f;

        /// <summary>The interface's design width in points.</summary>
        internal const float BatchDesktopPoints = 1280f;

        /// <summary>A near distance in metres, and a growth factor.</summary>
        internal const float BoulderNear = 2f;

        /// <summary>Metres out from a ledge where an approach starts.</summary>
        internal const float TopApproachMeters = 1f;

        /// <summary>A share of the canvas and of a height.</summary>
        internal const float PlinthPitch = 0.35f;

        /// <summary>The walk-in bench's decor id.</summary>
        internal const string WalkInBenchId = "bench";

        /// <summary>The walk-in gazebo's decor id.</summary>
        internal const string WalkInGazeboId = "gazebo";

        /// <summary>The path wall that joins old walls.</summary>
        internal const string ConnectWallId = "low-stone-wall";

        /// <summary>The dialog known to reach under the Dev bar.</summary>
        internal const string MenusClearKnownDialog = "settings-dialog";

        /// <summary>The device the Skills page's shares were measured on.</summary>
        internal const string SkillsSharesDevice = "ipad-mini-landscape";

        /// <summary>The overflow sweeps' tally: states checked and states with problems.</summary>
        int overflowChecks, overflowFailures;

        /// <summary>The surfaces check's findings already in the backlog and new ones.</summary>
        int surfaceKnown, surfaceNew;

        /// <summary>Controls the sweep found and did not press.</summary>
        int sweepSkipped;

        /// <summary>Frames in which the phone pile's discs moved.</summary>
        int pileMovingFrames;

        /// <summary>The level-colour waits for a still view: views, frames and seconds.</summary>
        (int, int, float) levelColourStillWaits;

        /// <summary>The zoom sweep's setup, as ZoomSweepConfiguration writes it.</summary>
        string zoomSweepConfiguration;

        /// <summary>The Dev tree found before OpenMachineGates changed it, until it is restored.</summary>
        (IReadOnlyList<string>, bool)? machineGatesBefore;

        /// <summary>The plinth decoration's id.</summary>
        internal const string PlinthId = "plinth";

        /// <summary>The ids of the crafted recruits: one a prediction takes over, one that comes later.</summary>
        internal const string RecruitTakenId = "selftest-recruit-taken", RecruitLateId = "selftest-recruit-late";

        /// <summary>The Finder's bundle, opened to put another app in front.</summary>
        internal const string FinderPath = "/System/Library/CoreServices/Finder.app";

        /// <summary>The tutorial moment after the win.</summary>
        internal const string WonPoint = "after the win";

        /// <summary>A detail line long enough to show over the loading card.</summary>
        internal const string OverlapLoadingLine = "Loading the plants, the animals and the weather of this place";

        /// <summary>The size suffix of a phone with the taller chip row, and that row's extra height in points (also an hour).</summary>
        internal const string ChipRowTaller = " taller chips";
        internal const float ChipRow = 16f;

        /// <summary>The width of the vegetation shadow comparison's target (its height is VegShadowHeight).</summary>
        internal const int VegShadowWidth = 1280;

        /// <summary>A strong wind's level, against SwayCalmLevel.</summary>
        internal const float SwayStrongLevel = 1f;

        /// <summary>The most smear a grass streak may show (of 255), with full ground; also a height in metres.</summary>
        internal const float GrassStreakMostSmear = 14f, GrassStreakMostSmearFullGround = 18f;

        /// <summary>Waits until the controller sends nothing more, at most seconds of real time, then four frames.</summary>
        IEnumerator Settle(float seconds)
        {
            float until = Time.realtimeSinceStartup + seconds;
            while (bootstrap.Controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until) yield return null;
            yield return Frames(4);
        }

        /// <summary>The decorations recorded in a hex of the controller's world, in stored order.</summary>
        static JObject[] DecorOn(SiteData.Cell cell, SiteController controller) =>
            Decor.Items(Net.WorldCells.Hex(controller.World, cell.index)).ToArray();

        JObject[] DecorOn(SiteData.Cell cell) => DecorOn(cell, bootstrap.Controller);

        /// <summary>A hex's state in a world.</summary>
        static JToken HexOf(JToken world, SiteData.Cell cell) => Net.WorldCells.Hex(world, cell.index);

        /// <summary>An interface element by name.</summary>
        T Q<T>(string name) where T : VisualElement => bootstrap.Interface.InterfaceRoot.Q<T>(name);
        VisualElement Q(string name) => bootstrap.Interface.InterfaceRoot.Q(name);

        /// <summary>Taps a button with a real touch.</summary>
        IEnumerator TapButton(VisualElement button) => TapInterface(button, button?.name);
        IEnumerator TapButton(string name, string what) => TapInterface(InterfaceElement(e => e.name == name), what);
    }
}
