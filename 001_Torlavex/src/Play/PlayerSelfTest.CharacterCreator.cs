/*
 * Drives the character screens, the capture menu and a control sweep through simulated mouse and
 * touch input, and records each result through Check with a message that carries the measured
 * numbers. Each coroutine presses or drags, waits whole frames or real seconds so the interface
 * can settle, and then reads state back from the HUD, the bootstrap or the character stage. The
 * clip and orbit checks also save window shots or jpg frames. A sweep screen goes through
 * SweepOpen, which always resets first, then learns for 1.5 s which elements change by themselves,
 * and then presses only the controls that no earlier screen showed. It shares the seen set,
 * sweepScreenKeys, sweepNoisyPaths and sweepSkipped with the rest of the class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Character;
using Torlavex.Globe;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// A mouse drag across the Character Lab view orbits the camera's yaw, and
        /// closing the lab destroys its stage.
        /// </summary>
        IEnumerator VerifyCharacterLabMouseOrbit(Hud hud, bool touch)
        {
            // When the bootstrap has no Character Lab, the test ends here without recording any
            // verdict.
            var lab = bootstrap as ICharacterLab;
            if (lab == null) yield break;
            // Touch opens the lab straight through the HUD, while mouse goes through the Dev panel
            // entry as a tester would.
            if (touch)
            {
                hud.OpenCharacterLab();
                yield return Frames(4);
            }
            else
            {
                // The toggle is clicked only while the panel is closed, so the panel ends up open
                // either way.
                if (!hud.DevPanelOpen)
                    yield return ClickInterface(hud.DevToggleForTest);
                yield return Frames(3);
                var entry = hud.DevPanelScroll.Q<Button>("dev-character-lab");
                Check(entry != null && Displayed(entry), "Dev panel shows Character Lab entry");
                // The failure has already been recorded by the check above, so the test just
                // stops.
                if (entry == null) yield break;
                yield return ClickInterface(entry);
                yield return Frames(4);
            }
            // Waits up to 20 s for the lab to open and draw more than three frames, so the
            // before-shot and the snapshot show a live stage.
            yield return WaitFor(() => hud.CharacterLabOpenForTest && lab.LabRenderedFrames > 3, 20f);
            Check(hud.CharacterLabOpenForTest && lab.LabStageOpen, "Dev › Character Lab opens the live stage");
            var view = hud.CharacterLabViewForTest;
            if (view == null) { Check(false, "Character Lab has clView"); yield break; }
            yield return Frames(6);
            yield return WindowShot("cl-orbit-before");
            // The note over the view must never capture a drag, so check it stays inert.
            var note = view
                .Q<Label>(null, "cl-view-note");
            // Position picking lets the view itself receive pointer events inside its rectangle.
            Check(view.pickingMode == PickingMode.Position, $"clView keeps PickingMode.Position ({view.pickingMode})");
            Check(note == null || note.pickingMode == PickingMode.Ignore, $"cl-view-note stays PickingMode.Ignore ({note?.pickingMode})");
            var bounds = view.worldBound;
            // The drag starts a sixth of the width left of centre and ends a sixth right of it, so
            // it spans a third of the width and rises 8% of the height. For a 600-wide view
            // centred at x 400, it runs from x 300 to x 500.
            var from = new Vector2(bounds.center.x - bounds.width / 6f, bounds.center.y);
            var to = new Vector2(bounds.center.x + bounds.width / 6f, bounds.center.y - bounds.height * 0.08f);
            // The pick at the start point must return the view itself and not an overlay or a
            // child, or the drag would land on something else.
            var picked = view.panel.Pick(from);
            Check(picked == view, $"panel.Pick on clView hits clView (got {picked?.name ?? "null"})");
            // The yaw is read before any pointer event so the change can be measured against it.
            var snapBefore = lab.LabSnapshot;
            // The drag is still sent to whatever was picked, even when the check above failed.
            if (picked != null)
            {
                InterfaceClick.Pointer(picked, EventType.MouseDown, picked.WorldToLocal(from));
                // Eight moves at i/8 along the line, one frame apart, so the last move lands
                // exactly on the end point.
                for (int i = 1; i <= 8; i++)
                {
                    InterfaceClick.Pointer(
                        picked,
                        EventType.MouseDrag,
                        picked.WorldToLocal(Vector2.Lerp(from, to, i / 8f)));
                    yield return null;
                }
                InterfaceClick.Pointer(picked, EventType.MouseUp, picked.WorldToLocal(to));
            }
            yield return Frames(6);
            var snap = lab.LabSnapshot;
            // DeltaAngle gives the signed shortest difference, between -180 and 180, so wrapping
            // past 0 is not read as a large turn. For example, 350° to 50° gives 60°, which still
            // fails the check because it needs more than 60° in either direction.
            var delta = Mathf.DeltaAngle(snapBefore.CameraYaw, snap.CameraYaw);
            Check(
                Mathf.Abs(delta) > 60f,
                $"Character Lab mouse drag orbits camera yaw ({snapBefore.CameraYaw:0.0}° -> {snap.CameraYaw:0.0}°, delta {delta:0.0}°)");
            yield return WindowShot("cl-orbit-after");

            // Mouse closes the lab through its own button. Touch, or a missing button, closes it
            // through CloseDialogsForTest.
            var close = hud.CharacterLabBoxForTest?.Q<Button>("cl-close");
            if (close != null && !touch)
                yield return ClickInterface(close);
            else
                hud.CloseDialogsForTest();
            yield return Frames(4);
            // Both flags must be off: the dialog closed and the stage gone.
            Check(!hud.CharacterLabOpenForTest && !lab.LabStageOpen, "closing Character Lab destroys the lab stage");
        }

        /// <summary>
        /// With -selfTestClip and a capture directory, records the whole figure
        /// turning once around for each sex and each motion, frame by frame, as
        /// jpg files in a clip folder: 144 frames each, stepped at 1/24 s.
        /// </summary>
        IEnumerator CharacterCreatorClip(Hud hud, ICharacterCreator creator, bool touch)
        {
            // Without the flag or a capture directory that is a string, nothing is recorded and no
            // verdict is given.
            if (!LaunchArguments.Has("-selfTestClip") ||
                CaptureDirectory is not string target) yield break;
            string folder = Path.Combine(target, "clip");
            Directory.CreateDirectory(folder);
            int saved = 0;
            // The whole body, for each sex and each motion.
            yield return PressCreator(hud, "cc-frame-body", touch);
            // Female then male, each with idle then walk, gives four runs of 144 frames.
            foreach (string sex in new[] { "female", "male" })
            {
                yield return PressCreator(hud, "cc-sex-" + sex, touch);
                foreach (string motion in new[] { "idle", "walk" })
                {
                    yield return PressCreator(hud, "cc-motion-" + motion, touch);
                    // Faces the front before settling, so the wait starts from yaw 0.
                    Hold(creator, 0f);
                    yield return Settle();
                    var stage = bootstrap.CharacterStageForTest;
                    if (stage == null) { Check(false, "the clip has a stage"); yield break; }
                    // The stage gets a fixed step of 1/24 s for the recording. It is set back to 0
                    // after each motion and before the early exit.
                    stage.StepForTest = 1f / 24f;
                    const int count = 144;
                    for (int i = 0; i < count; i++)
                    {
                        // Maps the frame to a yaw between -180 and 180 that starts at 0 and grows
                        // by 2.5° each frame. At i=0 the value is Repeat(180)-180 = 0, at i=72 it
                        // is Repeat(360)-180 = -180, and at i=143 it is Repeat(537.5)-180 = -2.5.
                        Hold(creator, Mathf.Repeat(360f * i / count + 180f, 360f) - 180f);
                        // The screenshot is taken at the end of the frame, after the new yaw has
                        // been rendered.
                        yield return new WaitForEndOfFrame();
                        var shot = ScreenCapture.CaptureScreenshotAsTexture();
                        // A null capture means there is no window, so the whole clip stops here
                        // without recording a verdict.
                        if (shot == null)
                        {
                            stage.StepForTest = 0f;
                            Debug.Log("SelfTest: no window for the clip (batch mode).");
                            yield break;
                        }
                        // The counter runs on across all four runs, so the files are numbered 0000
                        // to 0575 in one sequence.
                        File.WriteAllBytes(
                            Path.Combine(folder, $"frame-{saved++:0000}.jpg"),
                            shot.EncodeToJPG(90));
                        // Each captured texture is destroyed at once so that 576 of them do not
                        // pile up.
                        Destroy(shot);
                    }
                    stage.StepForTest = 0f;
                }
            }
            // 144 frames times 4 runs is 576.
            Check(saved == 144 * 4, $"the clip saved its frames ({saved} in {folder})");
        }

        /// <summary>
        /// Opens the character creator the way a tester reaches it: the Menu, Dev,
        /// Character creator. Where that entry is off (Hud.CharacterCreatorInDev)
        /// the test asks the interface for the page itself and says that it did.
        /// </summary>
        IEnumerator OpenCharacterCreatorFromDev(bool touch)
        {
            var hud = bootstrap.Interface;
            // Even with the entry turned off, the test confirms the Dev panel really lacks a
            // button whose text contains "Character creator" before it opens the page itself.
            if (!Hud.CharacterCreatorInDev)
            {
                Check(hud.DevPanelScroll.Query<Button>(null, null)
                    .Where(b => b.text.Contains("Character creator")).First() == null,
                    "the Dev panel has no Character creator entry while Hud.CharacterCreatorInDev is off");
                Debug.Log("SelfTest: the Character creator entry is off (Hud.CharacterCreatorInDev); the test opens the page itself.");
                hud.OpenCharacterCreatorForTest();
                yield return Frames(3);
                yield break;
            }
            if (touch)
            {
                // The Menu and then the Dev row are tapped only when no page is open yet.
                if (!hud.PageOpen)
                {
                    yield return TapInterface(VisibleNamed("frame-menu"), "Menu");
                    yield return WaitFor(() => hud.PageOpen, 3f);
                    yield return Frames(4);
                    yield return TapMenuRow("menu-dev", "Dev");
                    yield return Frames(4);
                }
                // The entry is scrolled into view before the tap so the tap can reach it.
                yield return ShowPageRow(hud.CharacterCreatorEntryForTest);
                yield return TapInterface(hud.CharacterCreatorEntryForTest, "Dev › Character creator");
            }
            else
            {
                // Same toggle rule as in the Character Lab test: the toggle is clicked only while
                // the panel is closed.
                if (!hud.DevPanelOpen)
                    yield return ClickInterface(hud.DevToggleForTest);
                yield return Frames(3);
                yield return ClickInterface(hud.CharacterCreatorEntryForTest);
            }
            yield return Frames(3);
        }

        /// <summary>
        /// A button passed in as known is used instead of the lookup by name, but the name still
        /// labels the tap and any failure. A missing button fails the check and presses nothing.
        /// </summary>
        IEnumerator PressCreator(Hud hud, string name, bool touch, Button known = null)
        {
            var button = known != null ? known : hud.CharacterCreatorButtonForTest(name);
            if (button == null)
            {
                Check(false, $"the creator has the control ({name})");
                yield break;
            }
            if (touch)
            {
                // On the phone the page scrolls inside itself: the button is
                // brought into its scroller first, then taken where it is.
                yield return ScrollIntoView(button);
                // After ScrollIntoView, ScrollFullyTo moves the nearest ScrollView so the button
                // lies fully inside it before the tap.
                var scroller = button.GetFirstAncestorOfType<ScrollView>();
                if (scroller != null) { ScrollFullyTo(scroller, button); yield return Frames(2); }
                yield return TapInterface(button, name);
            }
            else
                yield return ClickInterface(button);
            // Both paths wait two more frames so the press takes effect before the caller reads
            // the creator.
            yield return Frames(2);
        }

        /// <summary>
        /// Sets the creator's yaw directly, so that checks and clip frames start from an exact
        /// angle.
        /// </summary>
        static void Hold(ICharacterCreator creator, float yaw)
        {
            creator.Yaw = yaw;
        }

        /// <summary>
        /// The eyes in the face view: while the figure looks at the camera, both
        /// gazes come within 5° of it, and the head turns at least 10° while they
        /// do. This is waited for, up to 8 s, rather than sampled once.
        /// </summary>
        IEnumerator CheckEyesMeetViewer(CharacterStage stage, string whose)
        {
            // Null eyes skip the loop, and the check fails with the "no living eyes" message.
            var eyes = stage.ShownEyes;
            // 180° is the largest possible angle, so the first on-camera frame always lowers it.
            var best = 180f;
            var turn = 0f;
            // Loops until 8 s of unscaled time have passed or both goals are met. Frames where the
            // eyes look elsewhere still count toward the 8 s.
            for (var t = 0f; eyes != null && t < 8f && (best >= 5f || turn < 10f); t += Time.unscaledDeltaTime)
            {
                yield return null;
                if (eyes.Looking != CharacterEyes.Look.Camera) continue;
                var toCamera = stage.StageCamera.transform.position - eyes.EyesMiddle;
                // The worse of the two eyes counts, so both gazes must lie within 5° of the
                // camera.
                var off = Mathf.Max(Vector3.Angle(eyes.Gaze(true), toCamera), Vector3.Angle(eyes.Gaze(false), toCamera));
                best = Mathf.Min(best, off);
                // The head turn is taken only on frames where the gaze is on the camera. For
                // example, a frame 3° off with a head turn of x -12 sets turn to 12 and ends the
                // loop.
                if (off < 5f) turn = Mathf.Max(turn, Mathf.Abs(stage.HeadTurn.x));
            }
            Check(eyes != null && best < 5f && turn >= 10f,
                eyes == null ? $"{whose} eyes meet the viewer in the face view (no living eyes)"
                    : $"{whose} eyes meet the viewer in the face view (at best {best:0.0}° off; the head turned {turn:0.0}° of the way while on it)");
        }

        /// <summary>
        /// Waits HighlightPeriod in real seconds, then 20 frames, so the effects of a press have
        /// time to finish before a reading.
        /// </summary>
        static IEnumerator Settle()
        {
            yield return new WaitForSecondsRealtime(HighlightPeriod);
            yield return Frames(20);
        }

        /// <summary>
        /// The part of the verdict that is about a shape pick and not about a
        /// colour: every mesh of the figure holds one blend state per morph that
        /// exists, and exactly the morphs that belong to this pick are on.
        /// </summary>
        void CheckShapes(CharacterStage stage, string feature, Vector2Int pick)
        {
            // Every enabled renderer is checked against every shape key for this feature and pick.
            // The ToList takes a copy of the renderers before the loop.
            var wrong = new List<string>();
            foreach (string id in stage.EnabledRenderers.ToList())
                foreach (var (state, expected) in CharacterRecord.ShapeKeys(feature, pick))
                {
                    float weight = stage.BlendWeight(id, state);
                    // A weight is wrong if it is negative, if being on (above 0.99) disagrees with
                    // expected, or if it is above 0.001 when it should be off. For example, 0.5 on
                    // an unexpected key fails the third test, and 0.98 on an expected key fails
                    // the second.
                    if (weight < 0f || expected != weight > 0.99f ||
                        (!expected && weight > 0.001f))
                        wrong.Add($"{id} {state} {weight:0.##}");
                }
            Check(wrong.Count == 0, $"a shape pick sets its blend shapes ({feature} [{pick.x},{pick.y}]: {(wrong.Count == 0 ? "all four, on every mesh" : string.Join(", ", wrong))})");
        }

        /// <summary>
        /// A colour pick reaches the shader: the material's colour matches the
        /// wanted one.
        /// </summary>
        void CheckColour(CharacterStage stage, string part, string property, Color wanted, string what)
        {
            // The colour the shader holds may be in linear light, so the two are
            // compared both ways.
            bool Near(Color a, Color b) =>
                Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f && Mathf.Abs(a.b - b.b) < 0.01f;
            // Only r, g and b are compared, each within 0.01, and alpha is ignored. For example, a
            // wanted grey of 0.5 also matches a shader value of about 0.214, which is its linear
            // form.
            Color actual = stage.MaterialColor(part, property);
            bool match = Near(actual, wanted) || Near(actual, wanted.linear);
            Check(match, $"a color reaches its shader ({what}; {part}: {actual} for {wanted})");
        }

        /// <summary>
        /// The drag that turns the figure: the press in the viewing area, eight
        /// moves, and the release where they ended. A third of the width is half
        /// a turn, and the figure stays turned after the drag lets go.
        /// </summary>
        IEnumerator DragCreatorView(Hud hud, ICharacterCreator creator, bool touch)
        {
            var view = hud.CharacterCreatorViewForTest;
            var box = view.worldBound;
            // Starting at yaw 0 lets the turn be read straight from the final yaw.
            Hold(creator, 0f);
            // The drag is horizontal across a third of the width, sent as mouse events whatever
            // the input mode.
            var from = new Vector2(box.center.x - box.width / 6f, box.center.y);
            var to = new Vector2(box.center.x + box.width / 6f, box.center.y);
            InterfaceClick.Pointer(view, EventType.MouseDown, view.WorldToLocal(from));
            for (int i = 1; i <= 8; i++)
            {
                InterfaceClick.Pointer(view, EventType.MouseDrag,
                    view.WorldToLocal(Vector2.Lerp(from, to, i / 8f)));
                yield return null;
            }
            InterfaceClick.Pointer(view, EventType.MouseUp, view.WorldToLocal(to));
            // The yaw is read right after the release. A yaw of 190° gives DeltaAngle -170, and
            // |170 - 180| = 10 is within 25, so the check passes.
            float turned = Mathf.DeltaAngle(0f, creator.Yaw);
            Check(Mathf.Abs(Mathf.Abs(turned) - 180f) < 25f,
                $"a drag across a third of the view turns the character by about 180° ({turned:0}°)");
            // After one real second the yaw must have drifted by less than 0.01°.
            float rest = creator.Yaw;
            yield return new WaitForSecondsRealtime(1f);
            Check(Mathf.Abs(Mathf.DeltaAngle(rest, creator.Yaw)) < 0.01f,
                $"the character stays where the drag left it ({rest:0.##}°, then {creator.Yaw:0.##}° 1 s later)");
        }

        /// <summary>
        /// Nothing shown on the page smaller than the least button of the tablet
        /// sizes, and the page within the safe area.
        /// </summary>
        void CheckCharacterCreatorButtons(string where)
        {
            // The smallest button size across the tablet sizes sets the floor for every button on
            // the page.
            float least = Frame5Layout.LeastButton(
                bootstrap.Interface.TabletSizes);
            var pages = bootstrap.Interface.CharacterCreatorBoxForTest
                .Query<Button>(null, null).ToList();
            // Hidden buttons and those with zero height are skipped. A button fails if either side
            // is more than half a point under the floor: with a floor of 44, a side of 43.6 passes
            // and 43.4 fails. At most eight failures are named in the message.
            var small = pages
                .Where(b => b.resolvedStyle.display != DisplayStyle.None
                    && b.worldBound.height > 0f
                    && (b.worldBound.height < least - 0.5f || b.worldBound.width < least - 0.5f))
                .Select(b => $"{b.name} {b.worldBound.width:0}×{b.worldBound.height:0} pt")
                .ToList();
            Check(small.Count == 0, $"every button is at least the app icon ({where}, {least} pt: {(small.Count == 0 ? "all are" : string.Join(", ", small.Take(8)))})");
            CheckSafeArea($"the character creator, {where}");
        }

        /// <summary>
        /// With the screenshot readback delayed by 12 frames, Record clip stays
        /// hidden and unclickable while Send screenshot grabs, and a click on it
        /// afterwards still reaches it and starts a clip.
        /// </summary>
        IEnumerator CheckSendClipAfterSlowScreenshot()
        {
            // Opening the capture menu is wrapped as a factory, so SweepOpen can reopen it after
            // each reset.
            System.Func<IEnumerator> open = () => RunNow(() => SweepHud.OpenCaptureMenuForTest(true));
            // Every readback waits 12 frames during this test. The finally block restores 0
            // whenever the try block is left, including the early yield break.
            Torlavex.UI.Captures.ReadbackDelayFramesForTest = 12;
            try
            {
                yield return SweepOpen(open);
                var sendShot = SweepRoots()
                    .SelectMany(r => r.Query<Button>(null, "capture-send-shot").ToList())
                    .FirstOrDefault();
                var recordClip = SweepRoots()
                    .SelectMany(r => r.Query<Button>(null, "capture-send-clip").ToList())
                    .FirstOrDefault();
                Check(sendShot != null && recordClip != null,
                    "Send screenshot and Record clip buttons exist in the capture menu");
                if (sendShot == null || recordClip == null) yield break;
                // Clicks at the point PointOn finds, or at the centre of the button's bounds when
                // none is found.
                yield return SweepClick(sendShot, InterfaceClick.PointOn(sendShot) ?? sendShot.worldBound.center);
                Check(SweepHud.ReportGrabbing,
                    "clicking Send screenshot starts the report grab");

                // Polls every frame for up to 10 s while the grab runs. Any frame where Record
                // clip is shown or has a clickable point marks it as exposed.
                bool exposedDuringGrab = false;
                float deadline = Time.realtimeSinceStartup + 10f;
                while (SweepHud.ReportGrabbing && Time.realtimeSinceStartup < deadline)
                {
                    if (SweepShown(recordClip) || InterfaceClick.PointOn(recordClip) != null)
                        exposedDuringGrab = true;
                    yield return null;
                }
                Check(!exposedDuringGrab,
                    "Record clip stays hidden and unclickable until Send screenshot finishes its grab");
                // Both conditions fail if the 10 s ran out while the grab was still going.
                Check(!SweepHud.ReportGrabbing && SweepHud.ReportDialogOpen,
                    "Send screenshot finishes its delayed readback and opens the send dialog");

                // Reopening resets first, then a second screenshot is taken and the menu is opened
                // again, to see whether Record clip can still be reached.
                yield return SweepOpen(open);
                yield return SweepClick(sendShot, InterfaceClick.PointOn(sendShot) ?? sendShot.worldBound.center);
                yield return Frames(4);
                yield return SweepOpen(open);
                var point = InterfaceClick.PointOn(recordClip);
                Check(point != null, "Record clip is reachable after Send screenshot and SweepOpen");
                if (point != null)
                {
                    // Waits six frames, then describes what lies under the point, so a failed
                    // click names its real target.
                    yield return Frames(6);
                    string target = InterfaceClick.TargetDescription(recordClip, point.Value);
                    yield return SweepClick(recordClip, point.Value);
                    Check(ClipRecorder.Recording,
                        $"a click on Record clip after a slow Send screenshot reaches it and starts a clip (target: {target}, recording: {ClipRecorder.Recording})");
                }
            }
            finally { Torlavex.UI.Captures.ReadbackDelayFramesForTest = 0; }
            // The reset runs after the delay has been restored and must leave no dialog, no
            // recording and no clip still finishing.
            yield return SweepReset();
            Check(!SweepHud.ReportDialogOpen && !ClipRecorder.Recording && !ClipRecorder.Finishing,
                "SweepReset settles the clip and closes its send dialog");
        }

        /// <summary>
        /// In a touch sweep, scales the panels so that the screen's width holds
        /// the touch layout's points (the tablet's with -touchLayout tablet).
        /// </summary>
        IEnumerator SweepLayout()
        {
            // Only touch sweeps rescale. Mouse sweeps keep the panel's own scale.
            if (!sweepTouch) yield break;
            var hud = bootstrap.Interface;
            // The scale is pixels per layout point: a 1170 px wide screen with 390 touch points
            // gives 3.
            hud.Panel.scale = Screen.width / TouchPoints(LaunchArguments.Value("-touchLayout") == "tablet");
            // The director's panels take the same scale.
            var director = bootstrap.Director;
            // Without a director, only the HUD panel is scaled.
            if (director != null)
                foreach (var theme in director.Interface.OverlayPanels.Append(director.Interface.Panel))
                    theme.scale = hud.Panel.scale;
            // Waits 30 frames so layout can follow the new scale before anything is read.
            yield return Frames(30);
        }

        /// <summary>
        /// The interface the sweep presses on: the HUD the bootstrap built.
        /// </summary>
        Hud SweepHud => bootstrap.Interface;

        /// <summary>
        /// Runs the action and waits one frame. Wrapped in a lambda, each call to open() makes a
        /// fresh enumerator: an iterator runs only once, and SweepOpen calls open() on every
        /// reopen.
        /// </summary>
        static IEnumerator RunNow(Action action)
        {
            action();
            yield return null;
        }

        /// <summary>
        /// Opens Settings and clicks the first shown button with this name, after scrolling it into
        /// view. A missing row fails the check and nothing is clicked.
        /// </summary>
        IEnumerator OpenFromSettings(string name)
        {
            bootstrap.Interface.OpenSettingsForTest();
            yield return Frames(3);
            var button = SweepRoots()
                .SelectMany(r => r.Query<Button>(name, null).ToList())
                .FirstOrDefault(SweepShown);
            Check(button != null, $"Settings has its {name} row");
            if (button != null)
            {
                yield return ScrollIntoView(button);
                InterfaceClick.Click(button, EventModifiers.None, 1);
            }
            yield return Frames(3);
        }

        /// <summary>
        /// An index past the shown stations clicks nothing and records no verdict.
        /// </summary>
        IEnumerator OpenStation(Hud hud, int index)
        {
            hud.OpenSeedBankForTest();
            yield return Frames(3);
            var stations = SweepRoots()
                .SelectMany(r => r.Query<Button>(null, "sb-station").ToList())
                .Where(SweepShown)
                .ToList();
            if (index < stations.Count)
                InterfaceClick.Click(stations[index], EventModifiers.None, 1);
            yield return Frames(3);
        }

        /// <summary>
        /// Picks the cell with at least two residents that lies nearest the origin by x² + z². When
        /// none qualifies, FirstOrDefault gives the type's default value.
        /// </summary>
        SiteData.Cell PlantedCell()
        {
            return bootstrap.Site.cells
                .Where(c => SiteRules.Residents(WorldCells.Hex(World, c.index)).Count >= 2)
                .OrderBy(c => c.x * c.x + c.z * c.z)
                .FirstOrDefault();
        }

        IEnumerator SweepScreen(string screen, System.Func<IEnumerator> open, HashSet<string> seen)
        {
            yield return SweepOpen(open);
            yield return SweepLearnNoise();
            var keyed = SweepKeyed().ToList();
            // Holds every key on this screen, including keys already seen on earlier screens.
            sweepScreenKeys = new HashSet<string>(keyed.Select(k => k.Item1));
            // seen.Add returns false for a key met before and records new ones, so each control is
            // swept only on the first screen that shows it. A key repeated on the same screen is
            // swept once. ToList runs the filter now, exactly once.
            var fresh = keyed
                .Where(k => seen.Add(k.Item1))
                .Select(k => (k.Item1, SweepLabel(k.Item2), SweepSkip(k.Item2)))
                .ToList();
            Debug.Log($"SelfTest: sweep screen \"{screen}\": {keyed.Count} controls, {fresh.Count} not seen on an earlier screen, {sweepNoisyPaths.Count} kinds of element that change by themselves.");
            foreach (var (key, label, skip) in fresh)
            {
                // A skipped control is counted and logged but never pressed.
                if (skip != null)
                {
                    sweepSkipped++;
                    Debug.Log($"SelfTest SWEEP: {screen} | {label} | skipped: {skip}");
                }
                else
                    yield return SweepControl(screen, key, label, open);
            }
        }

        /// <summary>
        /// Takes a snapshot every five frames for 1.5 real seconds, with no input. Every path that
        /// changes in that time is counted as noise for this screen, and the set starts empty for
        /// each screen.
        /// </summary>
        IEnumerator SweepLearnNoise()
        {
            sweepNoisyPaths = new HashSet<string>();
            var previous = SweepSnapshot();
            float until = Time.realtimeSinceStartup + 1.5f;
            while (Time.realtimeSinceStartup < until)
            {
                yield return Frames(5);
                var now = SweepSnapshot();
                foreach (var changed in SweepDifferences(previous, now))
                    sweepNoisyPaths.Add(SweepPath(changed));
                previous = now;
            }
        }

        /// <summary>
        /// Resets first so every screen and every reopen starts from the same state. A null open
        /// only resets and waits.
        /// </summary>
        IEnumerator SweepOpen(System.Func<IEnumerator> open)
        {
            yield return SweepReset();
            if (open != null)
                yield return open();
            yield return Frames(4);
        }
    }
}
