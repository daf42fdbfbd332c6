/*
 * Runs two in-game coroutine checks on the player's side of the game. CharacterCreatorTest sets up
 * simulated input: a touchscreen with a forced tablet or phone layout when the -touchLayout launch
 * argument asks for one, otherwise a mouse, and a keyboard in both cases. It then waits for the
 * first world snapshot, wipes the saved character and opens the creator through the Dev dialog. It
 * presses the creator's buttons one at a time, checking after each press that the record, the
 * stored preference and the stage's renderers and colours agree, and it takes window screenshots
 * along the way. CheckAsLeft compares a resumed yard with a YardAsLeft snapshot taken before
 * leaving: the tutorial step and won flag, the plants, the pouch, a razed hex and the absence of
 * any restart. Both report every result through Check and run their waits as nested coroutines, so
 * each yielded step finishes before the next begins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Character;
using Torlavex.Play;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The order of presses below matters: later checks rely on the record the earlier presses
        /// left, such as the head shape (2,2) still holding after the sex change.
        /// </summary>
        private IEnumerator CharacterCreatorTest()
        {
            Hud hud = bootstrap.Interface;
            string touchLayout = LaunchArguments.Value("-touchLayout");
            // Any other value of -touchLayout, including none, takes the mouse path.
            bool touch = touchLayout == "tablet" || touchLayout == "phone";
            if (touch)
            {
                touchscreen = InputSystem.AddDevice<Touchscreen>();
                // MakeCurrent makes the new device the current one of its kind, so the input the
                // test sends reaches the device the interface reads.
                touchscreen.MakeCurrent();
                InterfaceLayout.Force(touchLayout == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            }
            else if (mouse == null)
            {
                mouse = InputSystem.AddDevice<Mouse>();
                mouse.MakeCurrent();
            }
            // The keyboard is only added while the field is still null, so a second run reuses it.
            if (keyboard == null) keyboard = InputSystem.AddDevice<Keyboard>();
            ICharacterCreator creator = bootstrap;
            // WaitFor gives up after its timeout; the Check and the early yield break that follow
            // turn a missing world into one reported failure and not a run of null errors.
            yield return WaitFor(() => bootstrap.View?.World != null, OfflineStartSeconds);
            Check(bootstrap.View?.World != null, "world snapshot received");
            if (bootstrap.View?.World == null) yield break;

            yield return Frames(SwayMaskLayer);
            if (touch) Check(touchLayout == "tablet" ? hud.TabletLayout : hud.PhoneLayout,
                "the touch layout shows (" + touchLayout + ")");
            // Deleting the stored character first makes the page open with a new player's
            // defaults, which the "starts in the middle" check depends on.
            DevicePrefs.DeleteKey("character.v1");
            Debug.Log($"SelfTest: character creator test, {InterfaceLayout.Current}, " +
                      $"window {Screen.width}×{Screen.height}.");

            /* The Dev dialog leads there. */
            yield return OpenCharacterCreatorFromDev(touch);
            yield return WaitFor(() => hud.CharacterCreatorOpenForTest, 20f);
            Check(hud.CharacterCreatorOpenForTest, "Dev › Character creator opens the page");

            CharacterStage stage = bootstrap.CharacterStageForTest;
            Check(stage != null && creator.Problem == null,
                "the stage stands (" + (creator.Problem ?? "no problem") + ")");
            // Every later step uses the stage, so without one the test stops here.
            if (stage == null) yield break;
            // The view must already have rendered more than three frames, and its background must
            // be the very render texture creator.View holds.
            Check(creator.RenderedFrames > 3 &&
                  hud.CharacterCreatorViewForTest.resolvedStyle
                      .backgroundImage.renderTexture == creator.View,
                "the view shows the stage's picture (" + creator.RenderedFrames +
                " frames, " + creator.View?.width + "×" + creator.View?.height + ")");
            CharacterRecord gender = hud.CharacterRecordForTest;
            // The expected defaults are female, head and nose shape (1,1), skin, hair colour and
            // eye colour index 4, and the bob hairstyle.
            Check(gender.Sex == "female" && gender.Shape("head") == new Vector2Int(1, 1) &&
                  gender.Shape("nose") == new Vector2Int(1, 1) && gender.Skin == 4 &&
                  gender.HairColour == 4 && gender.EyeColour == 4 &&
                  gender.Hairstyle == "bob",
                "a new player starts in the middle (" + gender.ToJson() + ")");
            // The renderer names are sorted and compared with an exact list, so one extra enabled
            // renderer fails the check just as a missing one does.
            Check(stage.ShownSex == "female" &&
                  stage.EnabledRenderers.OrderBy(n => n).SequenceEqual(
                      new[] { "Body", "Eye.l", "Eye.r", "Hair.bob" }),
                "the female model shows with her bob (" +
                string.Join(", ", stage.EnabledRenderers) + ")");
            Check(stage.ClipRoot != null,
                "the clips drive the skeleton (clip root " + (stage.ClipRoot?.name ?? "none") + ")");
            Rect viewBound = hud.CharacterCreatorViewForTest.worldBound;
            Rect boxBound = hud.CharacterCreatorBoxForTest.worldBound;
            Check(viewBound.height >= boxBound.height * CloseLookDown &&
                  viewBound.width >= boxBound.width * 0.35f,
                $"the view is large ({viewBound.width:0}×{viewBound.height:0} of " +
                $"{boxBound.width:0}×{boxBound.height:0})");
            if (touch) CheckCharacterCreatorButtons("the page");

            /* Nothing drives her until you do, however long you look at her for. */
            float watchingFore = creator.Yaw;
            yield return Settle();
            // DeltaAngle compares angles modulo 360, so a yaw stored as 332 still matches -28 (the
            // difference is 0). The yaw is read before Settle and again after it, and both
            // readings must agree.
            Check(Mathf.Abs(Mathf.DeltaAngle(-28f, watchingFore)) < 0.01f &&
                  Mathf.Abs(Mathf.DeltaAngle(watchingFore, creator.Yaw)) < 0.01f,
                "the character stands still at " + $"{-28f:0}" +
                "° until a drag (" + $"{watchingFore:0.##}" + "°, then " +
                $"{creator.Yaw:0.##}" + "° 1.2 s later)");
            yield return WindowShot("cc-1-female-body");

            /* Every tap that does something is persisted and applied at once. */
            yield return PressCreator(hud, "cc-head-0-0", touch);
            CheckShapes(stage, "head", new Vector2Int(0, 0));
            // The check reads the stored JSON text right after the press, so it passes only if the
            // pick is saved when made, not when the page closes.
            Check(DevicePrefs.GetString("character.v1", "").Contains("\"head\":[0,0]"),
                "the pick saves at once");
            yield return PressCreator(hud, "cc-head-2-2", touch);
            CheckShapes(stage, "head", new Vector2Int(2, 2));
            yield return PressCreator(hud, "cc-nose-0-2", touch);
            CheckShapes(stage, "nose", new Vector2Int(0, 2));
            // Head is checked again after the nose pick, to show that a pick on one part leaves
            // the other parts as they were.
            CheckShapes(stage, "head", new Vector2Int(2, 2));

            /* The face view, turned to the front. */
            yield return PressCreator(hud, "cc-frame-face", touch);
            Check(creator.FaceView, "Face frames the face");
            Hold(creator, -28f);
            yield return Settle();
            yield return CheckEyesMeetViewer(stage, "her");
            yield return WindowShot("cc-2-female-face");
            CharacterCatalog retail = creator.Catalog;
            yield return PressCreator(hud, "cc-skin-2-1", touch);
            // Skin buttons name a grid cell, and SkinIndex turns the cell (2,1) into an index into
            // SkinTones. Hair and eye buttons name a flat index into their lists. Every expected
            // colour comes from the catalog, not from a fixed value.
            CheckColour(stage, "skin", "_SkinColor",
                        retail.SkinTones[CharacterCatalog.SkinIndex(new Vector2Int(2, 1))].Colour,
                        "a deep, neutral skin tone");
            yield return PressCreator(hud, "cc-hair-7", touch);
            CheckColour(stage, "hair", "_HairColor", retail.HairColours[7].Colour,
                        "hair color " + retail.HairColours[7].Label);
            yield return PressCreator(hud, "cc-eye-7", touch);
            CheckColour(stage, "eye", "_IrisColor", retail.EyeColours[7].Colour,
                        "eye color " + retail.EyeColours[7].Label);
            yield return Settle();
            yield return WindowShot("cc-3-female-face-deep");
            yield return PressCreator(hud, "cc-skin-0-0", touch);
            // Cell (0,0) is expected to give SkinTones[0].
            CheckColour(stage, "skin", "_SkinColor", retail.SkinTones[0].Colour,
                        "a light, cool skin tone");
            yield return PressCreator(hud, "cc-hair-0", touch);
            yield return PressCreator(hud, "cc-eye-1", touch);
            // The property pattern is also false when the lookup returns null, so a missing button
            // fails this check as well.
            Check(hud.CharacterCreatorButtonForTest("cc-eyes-0-0") is { enabledSelf: false },
                "Eye shape waits for the next slice");
            yield return PressCreator(hud, "cc-frame-body", touch);
            yield return PressCreator(hud, "cc-motion-walk", touch);
            Check(creator.Motion == "walk", "Walk plays the walk");
            Hold(creator, -60f);
            yield return new WaitForSecondsRealtime(WallStartMeters);
            yield return WindowShot("cc-4-female-walk");

            yield return DragCreatorView(hud, creator, touch);

            /* Changing sex takes the new one's hairstyle; the shapes stay. */
            yield return PressCreator(hud, "cc-sex-male", touch);
            // The stage is read again after the sex change rather than reusing the earlier
            // reference, so the checks that follow look at the stage the bootstrap holds now.
            stage = bootstrap.CharacterStageForTest;
            CharacterRecord male = hud.CharacterRecordForTest;
            Check(stage.ShownSex == "male" &&
                  male.Hairstyle == "crop" &&
                  stage.EnabledRenderers.Contains("Hair.crop") && !stage.EnabledRenderers.Contains("Hair.bob"),
                "Male shows his model with the crop (" +
                string.Join(", ", stage.EnabledRenderers) + "; " + male.Hairstyle + ")");
            // Head and nose must keep the picks made before the sex change.
            CheckShapes(stage, "head", new Vector2Int(2, 2));
            CheckShapes(stage, "nose", new Vector2Int(0, 2));
            // The pattern checks the bob button is disabled and the crop button enabled; a missing
            // button fails either test.
            Check(hud.CharacterCreatorButtonForTest("cc-style-bob") is { enabledSelf: false } &&
                  hud.CharacterCreatorButtonForTest("cc-style-crop") is { enabledSelf: true },
                "his hairstyles: the crop, not the bob");
            Hold(creator, -60f);
            yield return new WaitForSecondsRealtime(WallStartMeters);
            yield return WindowShot("cc-5-male-walk");
            yield return PressCreator(hud, "cc-motion-idle", touch);
            yield return PressCreator(hud, "cc-skin-1-2", touch);
            yield return PressCreator(hud, "cc-hair-1", touch);
            yield return PressCreator(hud, "cc-head-0-1", touch);
            CheckShapes(stage, "head", new Vector2Int(0, 1));
            Hold(creator, -28f);
            yield return Settle();
            yield return WindowShot("cc-6-male-body");
            yield return PressCreator(hud, "cc-frame-face", touch);
            Hold(creator, -28f);
            yield return Settle();
            yield return CheckEyesMeetViewer(stage, "his");
            yield return WindowShot("cc-7-male-face");
            Hold(creator, 90f);
            yield return Settle();
            yield return WindowShot("cc-8-male-face-side");

            /* Back closes the page and destroys the stage; opening again
               shows what was saved. */
            CharacterRecord saved = CharacterRecord.FromJson(
                DevicePrefs.GetString("character.v1", ""), out string reason);
            // A null reason means the stored text parsed; SameAs then compares it with the record
            // the page holds.
            Check(reason == null && saved.SameAs(hud.CharacterRecordForTest),
                "the saved record is the page's (" +
                DevicePrefs.GetString("character.v1", "") + ")");
            // The back button's own element is passed along with its name.
            yield return PressCreator(hud, hud.CharacterCreatorBackForTest.name, touch,
                                      hud.CharacterCreatorBackForTest);
            // Three frames pass before the close and the teardown are checked.
            yield return Frames(3);
            Check(!hud.CharacterCreatorOpenForTest && bootstrap.CharacterStageForTest == null &&
                  GameObject.Find("Character stage") == null, "Back closes the page and destroys the stage");
            Camera main = Camera.main;
            // Bit 28 of the main camera's culling mask must be set again once the creator has
            // closed.
            Check(main != null && (main.cullingMask & (1 << 28)) != 0,
                "the world's camera has its layer back");
            yield return OpenCharacterCreatorFromDev(touch);
            yield return WaitFor(() => hud.CharacterCreatorOpenForTest, 20f);
            // Reopening must restore the saved record, including the male sex picked earlier.
            Check(hud.CharacterRecordForTest.SameAs(saved) &&
                  bootstrap.CharacterStageForTest?.ShownSex == "male",
                  "opening again shows the saved character (" + hud.CharacterRecordForTest.ToJson() + ")");
            if (touch) CheckCharacterCreatorButtons("the page again");
            yield return Settle();
            yield return WindowShot("cc-9-reopened");
            yield return CharacterCreatorClip(hud, creator, touch);
            // CloseDialogsForTest is a second way to close the page, checked to destroy the stage
            // just as Back does.
            hud.CloseDialogsForTest();
            yield return Frames(3);
            Check(bootstrap.CharacterStageForTest == null, "closing the page destroys the stage");
            yield return VerifyCharacterLabMouseOrbit(hud, touch);
        }

        /// <summary>
        /// razed is optional: when it is null, no hex check runs. plantsExpected false skips only
        /// the plant-count check; every other check still runs.
        /// </summary>
        private IEnumerator CheckAsLeft(YardAsLeft left, string how,
                                        (string Shape, List<string> ClearedCoordinates)? razed = null,
                                        bool plantsExpected = true)
        {
            SiteController controller = bootstrap.Controller;
            Hud hud = bootstrap.Interface;
            float landedAt = Time.unscaledTime;
            /* The authority answering the fresh game is some seconds away. */
            yield return WaitFor(() => controller.Tutorial != null && controller.Tutorial.Step == left.Step &&
                                       controller.Tutorial.Won == left.Won, LevelColourPlantElevation);
            Check(controller.Tutorial != null && controller.Tutorial.Step == left.Step &&
                  controller.Tutorial.Won == left.Won,
                how + ": the authority answered after the landing (session " + SessionState() + ")");
            yield return new WaitForSecondsRealtime(1f);
            YardAsLeft back = YardNow();
            // missing holds the snapshot's plant ids that are absent now; the log prints their
            // snapshot values.
            List<string> missing = left.Plants.Keys.Where(id => !back.Plants.ContainsKey(id)).ToList();
            Debug.Log($"SelfTest: resume: {how}: step {back.Step}, won {back.Won}, " +
                      $"revision {back.Revision} (left at {left.Revision}), {back.Plants.Count} player plants " +
                      $"({missing.Count} of {left.Plants.Count} from before missing" +
                      (missing.Count > 0 ? ": " + string.Join(", ", missing.Select(id => left.Plants[id])) : "") +
                      $"); pouch {PouchText(back)}.");
            Check(back.Step == left.Step && back.Won == left.Won,
                  $"{how}: the tutorial is at the step it was left at (step {back.Step} of {left.Step}, " +
                  $"won {back.Won} of {left.Won})");
            if (plantsExpected)
            {
                /* A restart would leave none. */
                Check(left.Plants.Count > 0 && missing.Count <= Math.Max(1, left.Plants.Count / 10),
                      $"{how}: the player's plants are where they were left " +
                      $"({left.Plants.Count - missing.Count} of {left.Plants.Count}; a restart would leave none)");
            }
            // Equal sizes together with every snapshot entry found at the same amount means the
            // two pouches hold the same kinds at the same amounts.
            Check(back.Pouch.Count == left.Pouch.Count && left.Pouch.All(a => back.Pouch
                      .TryGetValue(a.Key, out int owned) && owned == a.Value),
                  $"{how}: the pouch is as left ({PouchText(back)}; left {PouchText(left)})");
            if (razed is var (shape, holdings))
            {
                // The plant ids are compared directly with the cleared coordinate strings, so not
                // one plant may stand on a coordinate of the razed hex.
                Check(!back.Plants.Keys.Intersect(holdings).Any(),
                      $"{how}: the hex razed before leaving ({shape}) still has none of its plants");
            }
            // Two checks: nothing awaits a restart on the controller, and the coach line is not
            // the restart text.
            Check(controller.RestartPendingId == null && hud.CoachLine != "Starting the yard over…",
                  how + ": no restart was sent and Aunty's card does not start the yard over (" + hud.CoachLine + ")");
            Check(!DevicePrefs.HasKey("tutorials.backyard.restart"),
                  how + ": no restart waits for the backyard on this device");
            // The wait gives the card time to reopen if it were going to, so the three
            // closed-state flags are only read after it.
            yield return new WaitForSecondsRealtime(WeatherHoldSeconds);
            Check(!hud.TeachCardOpenForTest && !hud.TeachShrinkingForTest && !hud.TeachPendingForTest,
                  $"{how}: Aunty's big card, closed before, does not open again " +
                  $"(open {hud.TeachCardOpenForTest}, waiting {hud.TeachPendingForTest})");
        }
    }
}
