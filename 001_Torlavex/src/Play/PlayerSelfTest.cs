/*
 * Picks one self test from the launch arguments and runs it as a coroutine. Each flag is checked
 * in a fixed order, the first match wins, and that branch ends the run with yield break. Branches
 * above the point where a Mouse and Keyboard are added run with no injected devices and without
 * waiting for a world. Branches below it first wait for the world snapshot and the site warmup,
 * and they share the mouse and keyboard fields and the interface panel scale. With no matching
 * flag, the full desktop pass runs: sowing, zoom and camera checks, a chain of sub-tests, the seed
 * bank at compact sizes, the debug strip, a globe round trip into two projects, and then the sync,
 * cache and offline log checks before Finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    // Drives the game the way a player does, one self test per launch
    // argument; mouse and keyboard input is injected through the Input System.
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Every branch ends in yield break, so a launch with two test flags runs only the one
        /// checked first. -launchMusicTest is the only branch that can fall through into a later
        /// test. Moving a branch up or down the chain changes which test wins in such combinations.
        /// Moving a branch across the device and world setup changes what state it starts in.
        /// </summary>
        IEnumerator Steps()
        {
            // These two static settings are made before any branch. Every test, including those
            // that return at once, therefore runs with the fixed capture profile name and with
            // RazeArmedSeconds equal to OfflineStartSeconds.
            Hud.ProfileNameForCaptures = "Test player";
            Hud.RazeArmedSeconds = OfflineStartSeconds;
            // This launch and the startup server launch below return before any check, Finish call
            // or device setup, so this coroutine does nothing more for them.
            if (LaunchArguments.Has("-serverPickerTest"))
                yield break;
            if (StartupServerTest.Requested)
                yield break;
            // The check is recorded only when KeepRunning applies and was not skipped. In every
            // other case no result about it is logged.
            if (KeepRunning.Applies && !KeepRunning.Skipped)
                Check(KeepRunning.Held, "the player holds its keep-running activity from its start (KeepRunning.cs)");
            // The discard makes the CaptureDirectory getter run now, ahead of every test. The
            // value itself is not kept.
            _ = CaptureDirectory;
            StallRead();
            // Only windowed runs open the device window; batch mode skips it even when a simulated
            // layout profile is set. The pattern test both rejects null and binds the profile for
            // the call.
            if (!Application.isBatchMode)
                if (InterfaceLayout.Simulated is InterfaceLayout.Profile profile)
                    yield return WindowOfDevice(profile);
            if (LaunchArguments.Has("-stepThrowTest"))
            {
                // The throw test and the request read test run without loading a game and call
                // Finish as soon as their routine returns.
                yield return StepThatThrows();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-requestReadTest"))
            {
                yield return RequestReadTest();
                Finish();
                yield break;
            }
            // The touch controls need a full game (a live manager and site), so
            // they cannot join the early tests that load no game at all.
            if (Array.IndexOf(LaunchArguments.All, "-touchTest") >= 0 || LaunchArguments.Has("-touchFenceTest") || LaunchArguments.Has("-touchFenceCostTest") || LaunchArguments.Has("-touchRazeFullTest") || LaunchArguments.Has("-touchToolTest") || LaunchArguments.Has("-touchMoveTest") || LaunchArguments.Has("-touchCentreTest") || LaunchArguments.Has("-touchSlowFrameTest"))
            {
                // Eight flags share this branch, and TouchTest is given no argument, so any
                // difference between them has to be read inside it. -touchTest is looked up with
                // Array.IndexOf over all arguments rather than with Has. The branch returns
                // without calling Finish here. Because it comes before the desktop raze branch,
                // -touchRazeFullTest never reaches RazeFullTest(false).
                yield return TouchTest();
                yield break;
            }
            if (LaunchArguments.Has("-devTest"))
            {
                // The dev test returns without a Finish call here, unlike the capture, feedback,
                // report and keyboard branches that follow.
                yield return DevTest();
                yield break;
            }
            if (LaunchArguments.Has("-capturesTest"))   // CapturesTest.cs
            {
                yield return CapturesTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-feedbackTest"))   // FeedbackTest.cs
            {
                yield return FeedbackTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-reportCaptureTest"))  // ReportCaptureTest.cs
            {
                yield return ReportCaptureTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-keyboardTest"))
            {
                yield return KeyboardTest();
                Finish();
                yield break;
            }
            if (CanvasTestRequested)
            {
                // CanvasTestRequested, LaunchLookRequested and FocusTestRequested are properties
                // rather than direct flag lookups. These three, like the pouch through skills
                // branches below, return without calling Finish here.
                yield return CanvasTest();
                yield break;
            }
            if (LaunchLookRequested)
            {
                yield return LaunchLookTest();
                yield break;
            }
            if (FocusTestRequested)
            {
                yield return FocusTest();
                yield break;
            }
            if (LaunchArguments.Has("-pouchTest"))
            {
                // From the pouch test down to the skills test, each branch only runs its routine
                // and returns, with no Finish call in this method.
                yield return PouchTest();
                yield break;
            }
            if (LaunchArguments.Has("-moveTest"))
            {
                yield return MoveTest();
                yield break;
            }
            if (LaunchArguments.Has("-sessionTest"))  // SessionControl.cs
            {
                yield return SessionTest();
                yield break;
            }
            if (LaunchArguments.Has("-streamTest"))
            {
                yield return StreamTest();
                yield break;
            }
            if (LaunchArguments.Has("-renderSizeTest"))
            {
                yield return RenderSizeTest();
                yield break;
            }
            if (LaunchArguments.Has("-powerTest"))  // PowerControl.cs
            {
                yield return PowerTest();
                yield break;
            }
            if (LaunchArguments.Has("-motionTest"))  // MotionControl.cs
            {
                yield return MotionTest();
                yield break;
            }
            // Credits alone, before the world work.
            if (LaunchArguments.Has("-creditsTest"))
            {
                yield return CreditsOnlyTest();
                yield break;
            }
            // The skills framework alone, before the world work.
            if (LaunchArguments.Has("-skillsTest"))
            {
                yield return SkillsOnlyTest();
                yield break;
            }
            if (LaunchArguments.Has("-instructionShotsTest"))  // InstructionShots.cs
            {
                // From the instruction shots test down to the foundation test, each decor, orchid,
                // touch and zoom branch calls Finish itself once its routine returns.
                yield return InstructionShotsTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorTest"))
            {
                yield return DecorTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-tendTest"))
            {
                yield return TendTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-viewZoomTest"))
            {
                yield return ViewZoomTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-photoModeTest"))
            {
                yield return PhotoModeTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-touchStickTest"))
            {
                yield return TouchStickTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-edgeSlidersTest"))
            {
                yield return EdgeSlidersTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-touchCameraTest"))
            {
                yield return TouchCameraTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-gestureIntroTest"))
            {
                yield return GestureIntroTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-orchidMountTest"))
            {
                yield return OrchidMountTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-orchidDragTest"))
            {
                yield return OrchidDragTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-orchidSwayTest"))
            {
                yield return OrchidSwayTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-groundFlowerTest"))
            {
                yield return GroundFlowerTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorShowcase"))
            {
                yield return DecorShowcase();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-levelColourPlantsTest"))
            {
                yield return LevelColourPlantsTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-zoomSweepTest"))
            {
                yield return ZoomSweepTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-grassStreakTest"))
            {
                yield return GrassStreakTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorFarDots"))
            {
                yield return DecorFarDots();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorHeightTest") || LaunchArguments.Has("-decorRaiseTest"))
            {
                // Either flag runs the same routine, and nothing here tells it which flag was
                // given.
                yield return DecorHeightTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-orchidHeightTest"))
            {
                yield return OrchidHeightTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorUnderFrameTest"))
            {
                yield return DecorUnderFrameTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorRestTest"))
            {
                yield return DecorRestTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorPlinthTest"))  // "walk" runs the walk variant
            {
                // Only the exact value "walk" picks the walk variant. Any other value, or no
                // value, runs the plain plinth test.
                yield return LaunchArguments.Value("-decorPlinthTest") == "walk" ? DecorPlinthWalkTest() : DecorPlinthTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorWalkInTest"))
            {
                yield return DecorWalkInTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-flowerPotsTest"))
            {
                yield return FlowerPotsTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-pottedPlantsTest"))
            {
                yield return PottedPlantsTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-flowerSupplyTest"))
            {
                yield return FlowerSupplyTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorTrayTest"))
            {
                yield return DecorTrayTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorLightsTest"))
            {
                yield return DecorLightsTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorStackTest"))
            {
                yield return DecorStackTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorHostsTest"))
            {
                yield return DecorHostsTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorConnectTest"))
            {
                yield return DecorConnectTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorWallDrawTest"))
            {
                yield return DecorWallDrawTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorWallTouchTest"))
            {
                yield return DecorWallTouchTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-orchidPlaceTest"))
            {
                yield return OrchidPlaceTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-decorFoundationTest"))
            {
                yield return DecorFoundationTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-landTest"))
            {
                // The land, desktop update and both staging branches return without calling Finish
                // here. -stagingTest and -stagingTutorialTest call the same routine with no
                // argument.
                yield return LandOnlyTest();
                yield break;
            }
            if (LaunchArguments.Has("-desktopUpdateTest"))
            {
                yield return DesktopUpdateOnlyTest();
                yield break;
            }
            if (LaunchArguments.Has("-stagingTest"))
            {
                yield return StagingOnlyTest();
                yield break;
            }
            if (LaunchArguments.Has("-stagingTutorialTest"))
            {
                yield return StagingOnlyTest();
                yield break;
            }
            if (LaunchArguments.Has("-startOverTest"))
            {
                yield return StartOverTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-launchMusicTest"))
            {
                yield return LaunchMusicTest();
                // Finish is skipped only when another test is queued behind this one: a failure
                // case or the offline start flag. For example, -launchMusicTest with
                // -offlineStartTest runs the music test first. If no failure or pack retry case is
                // set, it then goes on to OfflineStartTest, which takes the rest of the run.
                if (FailureCase == null && !OfflineStartTestRequested)
                {
                    Finish();
                    yield break;
                }
                // Any other flag riding along (-offlineStartTest, a failure
                // case) continues into its own test below.
            }
            // FailureCase and PackRetryCase are tested for null rather than looked up as flags.
            // These four branches, including the offline start and server away tests, return
            // without calling Finish here.
            if (FailureCase != null)
            {
                yield return FailureTest();
                yield break;
            }
            if (PackRetryCase != null)
            {
                yield return PackRetryTest();
                yield break;
            }
            if (OfflineStartTestRequested)
            {
                yield return OfflineStartTest();
                yield break;
            }
            if (ServerAwayTestRequested)
            {
                yield return ServerAwayTest();
                yield break;
            }
            if (LaunchArguments.Has("-catchUpTest"))
            {
                // The catch-up test and the tutorial, menu, lab and creator branches after it each
                // call Finish once their routine returns.
                yield return CatchUpTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-introCheckTest"))
            {
                yield return IntroCheckTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-arrivalFramingTest"))
            {
                yield return ArrivalFramingTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-tutorialsTest"))
            {
                yield return TutorialsTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-tutorialReopenTest"))
            {
                yield return TutorialReopenTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-solderaGateTest"))
            {
                yield return SolderaGateTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-labelCalmTest"))
            {
                yield return LabelCalmTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-frameClearTest"))
            {
                yield return FrameClearTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-menusTest"))
            {
                yield return MenusTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-menuClicksTest"))
            {
                yield return MenuClicksTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-labWalkTest"))
            {
                yield return LabWalkTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-devTreesTest"))
            {
                yield return DevTreesTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-graphicsMapTest"))
            {
                yield return GraphicsMapTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-characterCreatorTest"))
            {
                yield return CharacterCreatorTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-springChainsPerfTest"))
            {
                yield return SpringChainsPerfTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-hexFitPlantTest"))
            {
                yield return HexFitPlantTest();
                Finish();
                yield break;
            }
            // The raze tests run with the site's animals frozen.
            if (LaunchArguments.Has("-razeBackyardTest"))
            {
                // The first argument to WithAnimalsFrozen is a label string, not a flag. The
                // wrapped routine is created here and handed over for the wrapper to run.
                yield return WithAnimalsFrozen("raze backyard", RazeBackyardTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-razeKindsTest"))
            {
                yield return WithAnimalsFrozen("raze kinds", RazeKindsTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-razeFullTest"))     // -touchRazeFullTest is not this test
            {
                // The gate restore wrapper is nested inside the animal freeze wrapper, so the
                // freeze encloses both the raze routine and the restore.
                yield return WithAnimalsFrozen("raze full", WithMachineGatesRestored(RazeFullTest(false)));
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-devPlantsTest"))
            {
                yield return DevPlantsTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-devMusicTest"))
            {
                yield return DevMusicTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-gameplayDevTest"))
            {
                yield return GameplayDevTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-fenceCostTest"))     // the per-metre cost test may lower the gates
            {
                yield return WithMachineGatesRestored(FenceCostTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-tutorialConnectTest"))
            {
                yield return TutorialConnectTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-tutorialGateTest"))
            {
                yield return TutorialGateTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-hiddenTest"))
            {
                // The hidden and background load branches return without a Finish call here.
                yield return HiddenTest();
                yield break;
            }
            if (LaunchArguments.Has("-backgroundLoadTest"))  // app backgrounded during a load, no error
            {
                yield return BackgroundLoadTest();
                yield break;
            }
            // From here the run is injected mouse and keyboard input.
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();

            // The scale is the screen's pixel width divided by BatchDesktopPoints, so a screen
            // twice that many pixels wide gets scale 2. The same formula is applied again after
            // the compact size checks and to the new interface during the flight landing.
            bootstrap.Interface.Panel.scale = Screen.width / BatchDesktopPoints;
            Debug.Log(
                $"SelfTest: screen {Screen.width}×{Screen.height}, interface scale {bootstrap.Interface.Panel.scale:0.00}.");

            // WaitForLoad can return before a world arrives. The check records the outcome with
            // LoadEnd added to its message.
            yield return WaitForLoad(() => bootstrap.View?.World != null);
            Check(
                bootstrap.View?.World != null,
                $"world snapshot received{LoadEnd}");
            // Everything below reads the world or the site, so the run stops here with Finish when
            // no snapshot came.
            if (bootstrap.View?.World == null)
            {
                Finish();
                yield break;
            }

            // The warmup tour runs once per site.
            if (!SiteWarmup.Done(bootstrap))
                yield return SiteWarmup.Tour(bootstrap);
            yield return Frames(SwayMaskLayer);

            if (LaunchArguments.Has("-selectBoundsTest"))
            {
                yield return SelectBoundsTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-hexHoverTest"))
            {
                yield return HexHoverTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-tutorialPlayTest"))
            {
                // The site's tutorial id chooses the routine: "soldera" and "orchard" each get their
                // own. Any other id, or a missing site or tutorial, falls through the
                // null-conditional chain to TimedTutorialPlay.
                yield return bootstrap.Site?.tutorial?.id == "soldera" ? TutorialSolderaTest() : bootstrap.Site?.tutorial?.id == "orchard" ? TutorialOrchardTest() : TimedTutorialPlay();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-tutorialHighlightTest"))
            {
                yield return TutorialHighlightTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-overlayTest"))
            {
                // From here the select, overlay, surface and frame branches freeze animals under
                // their own labels. The frame test also nests the gate restore wrapper inside the
                // freeze.
                yield return WithAnimalsFrozen("overlays", OverlaysUnderDialogsTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-overlapFreePlayTest"))
            {
                yield return WithAnimalsFrozen("overlap", OverlapFreePlayTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-surfacesTest"))
            {
                yield return WithAnimalsFrozen("surfaces", SurfacesTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-hourDragTest"))
            {
                yield return HourDragTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-devWeatherTest"))
            {
                yield return DevWeatherTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-selectTest"))
            {
                yield return WithAnimalsFrozen("select", SelectThenActTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-actionBoxTest"))
            {
                yield return ActionBoxTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-interfaceTest"))
            {
                yield return InterfaceTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-menuSizingTest"))
            {
                yield return MenuSizingTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-typefaceTest"))
            {
                yield return TypefaceTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-uiPaletteTest"))
            {
                yield return UiPaletteTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-seedBankPhotoTest"))
            {
                yield return SeedBankPhotoTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-roundButtonTest"))
            {
                yield return WithAnimalsFrozen("round buttons", RoundButtonTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-frame5Test"))
            {
                yield return WithAnimalsFrozen("new frame", WithMachineGatesRestored(Frame5Test()));
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-topBarTest"))
            {
                yield return TopBarTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-selectCombosTest"))
            {
                yield return SelectCombosTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-shortcutTest"))
            {
                yield return ShortcutTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-brushFenceTest"))
            {
                yield return BrushFenceTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-plantPickTest"))
            {
                yield return PlantPickTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-trunkPlantTest"))
            {
                yield return TrunkPlantTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-stumpPlantTest"))
            {
                yield return StumpPlantTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-stumpTreeOrchidTest"))
            {
                yield return StumpTreeOrchidTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-fallTrueTest"))
            {
                yield return FallTrueTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-fallShiftTest"))
            {
                yield return FallShiftTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-brushTest"))
            {
                yield return BrushTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-statusTest"))
            {
                yield return StatusDotsTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-fenceDeleteTest"))
            {
                yield return WithAnimalsFrozen("fence delete", FenceRunDelete(false));
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-fenceMendTest"))
            {
                yield return WithAnimalsFrozen("fence mend", FenceMendTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-queueTest"))
            {
                yield return QueueTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-massActionsTest"))
            {
                yield return MassActionsTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-timedPlantsTest"))
            {
                yield return WithAnimalsFrozen("timed plants", TimedPlantsTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-walkPlantTest"))
            {
                yield return WithAnimalsFrozen("walk plantings", WithMachineGatesRestored(WalkPlantTest()));
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-plantInfoTest"))
            {
                yield return PlantInfoTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-hexGlowTest"))
            {
                yield return WithAnimalsFrozen("hex highlight", WithMachineGatesRestored(HexGlowTest()));
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-hexTouchTest"))
            {
                yield return WithAnimalsFrozen("hex touch", HexTouchTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-tutorialLookTest"))
            {
                yield return WithAnimalsFrozen("tutorial look", TutorialLookTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-cowsTest"))
            {
                yield return CowsTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-paceTest"))
            {
                yield return WithAnimalsFrozen("pace", PaceTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-syncTest"))
            {
                yield return SyncRepairTest();
                Finish();
                yield break;
            }

            // The site's stored view.
            if (LaunchArguments.Has("-worldCacheTest"))
            {
                yield return WorldCacheTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-thenNowTest"))
            {
                yield return ThenNowTest();
                // This branch returns without a Finish call here.
                yield break;
            }

            if (LaunchArguments.Has("-bonusLightsTest"))
            {
                yield return WithAnimalsFrozen("bonus lights", BonusLightsTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-fieldOpenTest"))
            {
                yield return WithAnimalsFrozen("field open", FieldOpenTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-restartToolTest"))
            {
                yield return RestartToolTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-reopenTest"))
            {
                yield return ReopenTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-comeBackTest"))
            {
                yield return WithAnimalsFrozen("come back", ComeBackTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-jobLinesTest"))
            {
                yield return WithAnimalsFrozen("job lines", JobLinesTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-paletteTest"))
            {
                yield return WithAnimalsFrozen("action palette", PaletteTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-predictTest"))
            {
                // The prediction test first sows seed trees and waits up to 10 s for the session's
                // pending queue to empty, the same preparation the desktop pass makes. No check
                // follows the wait, so the test starts with whatever is still pending when WaitFor
                // returns.
                PlantSeedTrees();
                yield return WaitFor(() => bootstrap.Controller.Session.Pending.Count == 0, 10f);

                yield return WithAnimalsFrozen("prediction", PredictionTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-landingTest"))
            {
                yield return LandingTest();

                // Hold here after the landing assertions so the process can
                // be sampled at idle against a warm world (-landingHold <s>).
                if (float.TryParse(
                        LaunchArguments.Value("-landingHold"),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out float holdSeconds) && holdSeconds > 0f)
                {
                    Debug.Log($"SelfTest: holding at the site for {holdSeconds:0} s (-landingHold).");
                    yield return new WaitForSecondsRealtime(holdSeconds);
                }
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-railTest"))
            {
                yield return WithAnimalsFrozen("rails", RailTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-gazeboTest"))
            {
                // The freeze label here is the WalkInGazeboId constant rather than a literal.
                yield return WithAnimalsFrozen(WalkInGazeboId, GazeboTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-globeMouseTest"))
            {
                yield return GlobeMouseTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-cameraKeysTest"))
            {
                yield return WithAnimalsFrozen("camera keys", CameraKeysTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-shotPanTest"))
            {
                yield return WithAnimalsFrozen("shot pan", ShotPanTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-vegetationShadowsTest"))
            {
                yield return WithAnimalsFrozen("vegetation shadows", VegetationShadowsTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-groundWalkTest"))
            {
                yield return WithAnimalsFrozen("ground walk", GroundWalkTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-flightControlsTest"))
            {
                yield return WithAnimalsFrozen("flight controls", FlightControlsTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-mouseLookTest"))
            {
                yield return WithAnimalsFrozen("mouse look", MouseLookTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-trackpadTest"))
            {
                yield return WithAnimalsFrozen("trackpad", TrackpadTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-trackpadOsTest"))
            {
                yield return WithAnimalsFrozen("trackpad OS input", TrackpadOsTest());
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-footstepsSoundCapture"))
            {
                yield return FootstepsSoundCapture();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-musicTest"))
            {
                yield return MusicTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-musicGlobeTest"))
            {
                yield return MusicGlobeTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-musicTutorialTest"))
            {
                yield return MusicTutorialTest();
                Finish();
                yield break;
            }
            if (LaunchArguments.Has("-glintTest"))
            {
                yield return WithAnimalsFrozen("glint", GlintTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-restTest"))
            {
                yield return RestTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-sitTrayTest"))
            {
                yield return SitTrayTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-driveTest"))
            {
                yield return DriveTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-spaceJumpTest"))
            {
                yield return WithAnimalsFrozen("space jump", SpaceJumpTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-ribbonTest"))
            {
                yield return WithAnimalsFrozen("ribbons", RibbonTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-ribbonTabledTest"))
            {
                yield return WithAnimalsFrozen("ribbons tabled", RibbonTabledTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-eyeLevelTest"))
            {
                // The hex is the last element of the list EmptyPlantableCells returns for a count
                // of 3. The desktop pass instead passes the third of its four hexes.
                yield return EyeLevelDesktopTest(EmptyPlantableCells(3, LevelColourPlantElevation).Last());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-followTest"))
            {
                yield return FollowTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-dogListTest"))
            {
                yield return DogListTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-planMapTest"))
            {
                yield return PlanMapTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-graphsTest"))
            {
                yield return GraphTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-processAllTest"))
            {
                yield return ProcessAllTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-storageTest"))
            {
                yield return StorageTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-dataListsTest"))
            {
                yield return DataListsTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-accessionsTest"))
            {
                yield return AccessionsTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-actionsTest"))
            {
                yield return WithAnimalsFrozen("actions", ActionsTest());
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-uxWalkthrough"))
            {
                yield return UxWalkthrough();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-clickSweepTest"))
            {
                yield return ClickSweepTest();
                Finish();
                yield break;
            }

            if (LaunchArguments.Has("-layoutTest"))
            {
                yield return DesktopOverflowSweep();
                Finish();
                yield break;
            }

            // No test flag matched, so the full desktop pass runs from here. controller and camera
            // are read once for the early steps. After another project is entered, the view is
            // read again from bootstrap rather than taken from these locals.
            SiteController controller = bootstrap.Controller;
            SiteCameraController camera = bootstrap.CameraController;

            // --- The no-reload loop: select, preview, sow -------------------
            PlantSeedTrees();
            // This waits up to 10 s for the session's pending queue to empty after the seed trees
            // are planted, before any measurement.
            yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);

            // Animals stay frozen from here until the matching unfreeze before the eye level test.
            // The zoom, blocked and north checks therefore run with animals still, and the label
            // names this span.
            yield return SetAnimalsFrozen(true, "desktop steps");

            // The desktop tests need four fresh hexes.
            List<SiteData.Cell> cells = EmptyPlantableCells(4, LevelColourPlantElevation);
            // cells[0] becomes the framing target and cells[2] the eye level hex. If fewer than
            // four are found, a failed check is recorded and the run ends with Finish.
            Check(cells.Count == 4, "found four empty plantable hexes");
            if (cells.Count < 4)
            {
                Finish();
                yield break;
            }

            SiteData.Cell start = cells[0];

            // The camera frames a point 4 m above the ground at the start hex, built from the
            // hex's site x and z with the ground height as the vertical, over WatchSeconds. Five
            // frames let the framing take effect before any input is sent.
            camera.Frame(
                SiteFrame.ToUnity(start.x, bootstrap.GroundY(start.x, start.z) + 4f, start.z),
                WatchSeconds, camera.Pitch, camera.Yaw);
            yield return Frames(5);

            // --- The wheel zooms the camera --------------------------------
            yield return MoveMouse(
                new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
            // A single state event carries a scroll of -1 on y, the downward wheel direction, at
            // that same centre position.
            InputSystem.QueueStateEvent(mouse, new MouseState
            {
                position = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f),
                scroll = new Vector2(0f, -1f)
            });
            // Ninety frames let the zoom ease out before the distance is read. The check needs
            // more than 120.5 m, half a metre past the 120 m its message gives as the start, so a
            // tiny drift does not pass as a zoom.
            yield return Frames(90);
            Check(camera.Distance > 120.5f,
                $"wheel down zooms out (120 → {camera.Distance:0.0} m)");

            // Re-frame near the claimed patch for the steps that follow.
            camera.Frame(
                SiteFrame.ToUnity(start.x, bootstrap.GroundY(start.x, start.z) + 4f, start.z),
                WatchSeconds, camera.Pitch, camera.Yaw);
            yield return Frames(5);

            // BlockedDesktop runs with animals frozen and the camera just re-framed over the start
            // hex.
            yield return BlockedDesktop();

            // N re-faces north.
            camera.Yaw = 1f;
            yield return Press(Key.N);

            Check(Mathf.Abs(camera.Yaw) < 0.0001f, "N resets north up");

            // Animals are unfrozen before the eye level test. From there on, each step that moves
            // or drives the view is followed by ResetControls. The prediction, select, actions and
            // overlay steps freeze animals again through their own wrappers.
            yield return SetAnimalsFrozen(false, "desktop steps");
            yield return EyeLevelDesktopTest(cells[2]);
            yield return ResetControls();

            yield return CameraKeysTest();
            yield return ResetControls();

            yield return GroundWalkTest();
            yield return ResetControls();
            yield return ShooDesktopTest();
            yield return ResetControls();

            yield return WithAnimalsFrozen("prediction", PredictionTest());
            yield return ResetControls();
            // GraphTest and LandTest run back to back with no ResetControls between them or before
            // the select step.
            yield return GraphTest();
            yield return LandTest();

            yield return WithAnimalsFrozen("select", SelectThenActTest());
            yield return WithAnimalsFrozen("actions", ActionsTest());

            yield return CreditsTest();
            // The overlay check after the credits test is labelled "the computer" and runs before
            // the overlays-under-dialogs step.
            CheckNoOverlaysControl("the computer");

            yield return WithAnimalsFrozen("overlays", OverlaysUnderDialogsTest());

            // The same overflow sweep is what the -layoutTest branch runs on its own.
            yield return DesktopOverflowSweep();

            // The seed bank's page at the compact shapes.
            yield return AtSize(
                900,
                560,
                1f,
                () => SeedBankPage(
                    bootstrap.Interface,
                    "desktop 900×560",
                    true));
            yield return AtSize(
                900,
                500,
                1f,
                () => SeedBankPage(
                    bootstrap.Interface,
                    "desktop 900×500",
                    false));
            yield return AtSize(
                1920,
                500,
                1f,
                () => SeedBankPage(
                    bootstrap.Interface,
                    "desktop 1920×500",
                    false));
            // The panel scale is set again from the current Screen.width after the size changes,
            // then five frames let the layout settle.
            bootstrap.Interface.Panel.scale = Screen.width / BatchDesktopPoints;
            yield return Frames(5);

            GameDirector director = bootstrap.Director;
            // With no director, the debug strip, globe and project steps are all skipped, but the
            // sync, cache and offline log checks below still run.
            if (director != null)
            {
                // Debug info: with the preference on, a click on the (i)
                // shows the strip.
                Hud siteHud = bootstrap.Interface;
                // The preference is saved, turned on, and restored after the globe step.
                // ForceRefresh runs with four frames both before and after the click. The click is
                // sent only when the (i) button exists and the strip is not already shown, so a
                // strip already up gets no click.
                bool debugSaved = DebugInfo.Preference;
                DebugInfo.Preference = true;
                siteHud.ForceRefresh();
                yield return Frames(4);
                if (siteHud.DebugInfoButton != null && !siteHud.DebugStripShown)
                    InterfaceClick.Click(siteHud.DebugInfoButton);
                siteHud.ForceRefresh();
                yield return Frames(4);
                bool debugShown = siteHud.DebugStripShown;
                Check(debugShown, "the extra debug strip opens on the site (Show Extra Debug Info on, a click on the (i))");

                // The globe button leaves to the planetary view, and the
                // site's interface goes with it.
                director.ReturnToGlobe();
                yield return WaitFor(() => director.Current == GameDirector.Mode.Globe
                    && !director.Cover.Active && !director.Traveling, 20f);
                Check(director.Current == GameDirector.Mode.Globe, "the globe button returns to the planetary view");
                yield return Frames(4);
                Check(!siteHud.DebugStripShown, $"on the planetary view the extra debug strip hides with the site's panels (shown {siteHud.DebugStripShown})");
                CheckNoCreditText("the planetary view after the globe button");
                // The debug preference goes back to its saved value only on this path, inside the
                // director branch.
                DebugInfo.Preference = debugSaved;

                // Hoʻohui enters through the picker's own list; Pacific Flight
                // takes the director's route directly.
                foreach (string project in new[] { "hoohui", "pacific-flight" })
                {
                    // Order matters. hoohui goes first because its pass ends with a return to the
                    // globe. pacific-flight breaks out of the loop after its checks and leaves the
                    // run on that site for the closing checks.
                    if (project == "hoohui")
                        yield return EnterFromList(project, "Hoʻohui", false, true);
                    else
                        director.Enter(project);

                    // Only pacific-flight gets the mid-landing press check. hoohui goes straight
                    // to the settle wait below.
                    if (project == "pacific-flight")
                    {
                        yield return MoveMouse(new Vector2(Screen.width * SwayCalmLevel, Screen.height * SwayCalmLevel));
                        // This wait ends while the flight is still landing: site mode, Traveling
                        // true and warm-up over. The new site's interface then gets the desktop
                        // scale, and 1.8 real seconds bring the press near the end of the landing.
                        yield return WaitForLoad(() => director.Current == GameDirector.Mode.Site
                                                       && director.Traveling && !director.WarmingUp);
                        if (bootstrap.Interface != null)
                        {
                            bootstrap.Interface.Panel.scale = Screen.width / BatchDesktopPoints;
                        }
                        yield return new WaitForSecondsRealtime(1.8f);

                        // A press near the end of the landing takes control
                        // without jumping the view: find a point that is not
                        // over the interface first.
                        Vector2 point = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                        // The candidates are screen fractions, tried in order, and the first one
                        // not over the interface is kept. On a 1920×1080 screen, (0.5, 0.6)
                        // becomes (960, 648). If every candidate is over the interface, point
                        // keeps the last one tried.
                        foreach ((float fx, float fy) in new (float, float)[]
                        {
                            (0.5f, 0.6f), (SwayCalmLevel, 0.6f), (0.7f, 0.6f),
                            (0.5f, 0.7f), (SwayCalmLevel, 0.7f), (0.7f, 0.7f),
                            (0.5f, 0.5f), (0.2f, 0.5f), (WallStartMeters, 0.5f),
                            (CloseLookDown, WallStartMeters)
                        })
                        {
                            point = new Vector2(Screen.width * fx, Screen.height * fy);
                            yield return MoveMouse(point);
                            if (!director.Interface.PointerOverInterface())
                                break;
                        }
                        // The view is read fresh from bootstrap here rather than from the camera
                        // local taken at the start of the pass. Its position before the press is
                        // the baseline for measuring a jump.
                        SiteCameraController view = bootstrap.CameraController;
                        Vector3 before = view.transform.position;
                        bool landing = director.Traveling;
                        // blocked is built before the press and used only in the check's message.
                        // It shows what lay between the pointer and the view if the press did not
                        // take control.
                        string blocked =
                            $"over interface {director.Interface.PointerOverInterface()}, dialog {director.Interface.DialogOpen}, cover {director.Cover.Amount:0.00}, site interface under pointer: {bootstrap.Interface?.PointerTargetDescription()}";
                        // The left button is held for three frames and the camera's movement is
                        // measured while it is down. The release is queued afterwards at the same
                        // position.
                        InputSystem.QueueStateEvent(mouse,
                            new MouseState { position = point }.WithButton(MouseButton.Left));
                        yield return Frames(3);
                        float moved = Vector3.Distance(before, view.transform.position);
                        InputSystem.QueueStateEvent(mouse, new MouseState { position = point });
                        yield return Frames(2);
                        // The check passes only if the flight was landing before the press, has
                        // stopped traveling after it, and the camera moved less than 2% of its
                        // distance. At a distance of 300 m, that limit is 6 m.
                        Check(landing && !director.Traveling && moved < view.Distance * 0.02f,
                            $"a press near the end of the landing takes control without a jump (moved {moved:0.0} m at {view.Distance:0} m; landing {landing}, still traveling {director.Traveling}; {blocked})");
                    }

                    // The site's world and its interface are both in place once
                    // the view settles.
                    yield return WaitForLoad(() => director.Current == GameDirector.Mode.Site
                                                   && !director.Traveling
                                                   && bootstrap.View?.World != null);
                    // The check also requires bootstrap.siteId to equal the project entered, so
                    // landing on any other site fails it. A missing interface or controller fails
                    // the check below.
                    Check(director.Current == GameDirector.Mode.Site
                          && bootstrap.siteId == project
                          && bootstrap.View?.World != null,
                        $"entering {project} lands on its site with its world ({bootstrap.Site?.name}, {bootstrap.Site?.cells.Count} cells){LoadEnd}");
                    Check(bootstrap.Interface != null && bootstrap.Controller != null,
                        $"{project} has its interface and controller");

                    if (project == "pacific-flight")
                    {
                        // ControlsAfterLanding runs only for pacific-flight, and the break skips
                        // the globe return that hoohui gets.
                        yield return ControlsAfterLanding();
                        break;
                    }

                    // Back to the planetary view before the next site.
                    director.ReturnToGlobe();
                    // The return wait has the same three conditions and 20 s limit as the debug
                    // strip step above.
                    yield return WaitFor(() => director.Current == GameDirector.Mode.Globe
                                               && !director.Traveling && !director.Cover.Active, 20f);
                    Check(director.Current == GameDirector.Mode.Globe,
                        $"leaving {project} returns to the planetary view");
                }
            }

            // These three closing checks run whichever path the director step took, and Finish
            // then ends the run.
            yield return WorldSyncCheck();

            yield return WorldCacheCheck();

            yield return OfflineLogCheck();

            Finish();
        }

        /// <summary>The touch controls: each -touch… flag runs its own test on the touch layout,
        /// and -touchTest alone runs the panels, graphs, overflow, mass actions and reset in turn.</summary>
        IEnumerator TouchTest()
        {
            playTouch = true;
            // The touch controls are on the touch frame: the phone's, unless -touchLayout names another
            // (the slow-frame taps reach hexes alone and keep the frame the run has).
            yield return TouchLayoutForTutorials(LaunchArguments.Has("-touchSlowFrameTest") ? null : "phone");
            // The taps need a touchscreen even when no touch layout brought one.
            if (touchscreen == null) { touchscreen = InputSystem.AddDevice<Touchscreen>(); touchscreen.MakeCurrent(); }
            bool tablet = InterfaceLayout.Tablet;
            if (LaunchArguments.Has("-touchFenceCostTest")) yield return FenceCostTest();
            else if (LaunchArguments.Has("-touchRazeFullTest")) yield return RazeFullTest(true);
            else if (LaunchArguments.Has("-touchToolTest")) yield return TouchToolTest(tablet);
            else if (LaunchArguments.Has("-touchMoveTest")) yield return TouchMoveTreeTest(tablet);
            else if (LaunchArguments.Has("-touchCentreTest")) yield return TouchCentrePlantTest(tablet);
            else if (LaunchArguments.Has("-touchFenceTest")) yield return FenceRunDelete(true);
            else if (LaunchArguments.Has("-touchSlowFrameTest"))
            {
                // Bare hexes nearest the centre, each framed close before its tap.
                var cells = bootstrap.Site.ProjectCells.Where(c => SoilValue.BarePlantable(c) && Empty(c))
                    .OrderBy(c => c.x * c.x + c.z * c.z).Take(3).ToList();
                Check(cells.Count > 0, $"the site has bare hexes to tap ({cells.Count})");
                yield return SlowFrameTapChecks(cells, c => Frame(c, 22f));
            }
            else
            {
                yield return TouchPanelsTest();
                yield return TouchGraphTest(tablet);
                yield return TouchOverflowSweep(tablet);
                yield return TouchMassActions();
                yield return TouchResetNewPlayerTest();
            }
            Finish();
        }

        /// <summary>The on-screen keyboard: on a real device a person taps the note; with a
        /// simulated device each text box is given a keyboard of that device's height.</summary>
        IEnumerator KeyboardTest()
        {
            var hud = bootstrap.Interface;
            if (InterfaceLayout.Simulated is not InterfaceLayout.Profile device)
            {
                yield return KeyboardRealSteps(hud);
                yield break;
            }
            float height = KeyboardHeightFor(device);
            yield return KeyboardFeedbackSteps(hud, device.Name, height);
            yield return KeyboardReportSteps(hud, device.Name, height, false);
            yield return KeyboardReportSteps(hud, device.Name, height, true);
            yield return KeyboardSettingsSteps(hud, device.Name, height);
            yield return KeyboardPickerSteps(device.Name, height);
        }

        /// <summary>Presses every control once, screen by screen (the site, Settings, the Seed Bank's
        /// three stations and a planted hex's selection), by touch under -touchLayout, then reports
        /// the tallies and fails on each control that did nothing or left the site.</summary>
        IEnumerator ClickSweepTest()
        {
            var hud = SweepHud;
            sweepTouch = LaunchArguments.Value("-touchLayout") != null;
            sweepSite = bootstrap.siteId;
            yield return SweepLayout();
            var seen = new HashSet<string>();
            yield return SweepScreen("the site", null, seen);
            yield return SweepScreen("Settings", () => RunNow(hud.OpenSettingsForTest), seen);
            for (int i = 0; i < 3; i++)
            {
                int station = i;
                yield return SweepScreen($"the Seed Bank, station {station + 1}", () => OpenStation(hud, station), seen);
            }
            if (PlantedCell() is { } planted)
                yield return SweepScreen("a planted hex", () => RunNow(() => bootstrap.Controller.ApplySelection(new[] { planted.index }, SiteController.SelectOp.Replace)), seen);
            yield return CheckSendClipAfterSlowScreenshot();
            Debug.Log($"SelfTest: sweep: {seen.Count} controls; {sweepReacted} reacted, {sweepTooltipOnly} only showed a tooltip, {sweepGone} gone when reopened, {sweepSkipped} skipped, {sweepKnownCount} known, {sweepUnreachable} unreachable, {sweepNoReaction} without a reaction; {sweepTaps} taps ({sweepTapRetries} retried, {sweepTapsDropped} dropped).");
            Check(sweepFailures.Count == 0, $"every swept control reacts and keeps the site ({sweepFailures.Count}: {string.Join(" | ", sweepFailures.Take(8))})");
        }

        /// <summary>The graphics test map reached from Dev, by taps under -touchLayout and clicks
        /// otherwise: it loads with its panel, and the panel's buttons are large enough and stay in
        /// the safe area.</summary>
        IEnumerator GraphicsMapTest()
        {
            var hud = bootstrap.Interface;
            bool touch = LaunchArguments.Value("-touchLayout") != null;
            if (touch) { playTouch = true; yield return TouchLayoutForTutorials(); }
            else { mouse ??= InputSystem.AddDevice<Mouse>(); mouse.MakeCurrent(); }
            IGraphicsMap map = bootstrap;
            yield return WaitFor(() => bootstrap.View?.World != null, LevelColourPlantElevation);
            yield return OpenGraphicsMapFromDev(touch);
            yield return WaitFor(() => map.OnMap && hud.GraphicsMapPanelShown, 90f);
            yield return Frames(10);
            Check(map.OnMap && hud.GraphicsMapPanelShown, "Dev › Graphics › Test maps › Graphics test map opens the map with its panel");
            if (!map.OnMap) yield break;
            CheckGraphicsMapButtons(touch ? "the touch layout" : "the desktop");
            yield return SaveWindow("graphics-map-" + (touch ? "touch" : "desktop"));
        }
    }
}
