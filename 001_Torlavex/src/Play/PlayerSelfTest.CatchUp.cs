/*
 * Drives the running app through player-facing checks, and every wait runs on unscaled real time
 * so that a paused or slowed game clock cannot stall the test. Captured wraps any action in a
 * camera sampler coroutine, logs one pose row per sampled frame, and writes the rows to poses.csv
 * once the action ends. CarGoesHome, CardPauseChecks and CardSettled poll state exposed by the
 * car, the HUD and the game controller, and report each outcome through Check with a message that
 * carries the observed values. CatchUpTest opens two sites, moves the authority's clock file on by
 * an hour, drops every session, and follows the reload of ohia-lani until it lands, shows a
 * problem or gives up.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Torlavex.Globe;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // ----- motion frames from the app's own camera -----

        /// <summary>Runs an action while a sampler records the app's camera into 640×360 frames, then writes
        /// the logged poses beside them.</summary>
        private IEnumerator Captured(string name, IEnumerator action, string folder)
        {
            Directory.CreateDirectory(folder);
            RenderTexture target = new RenderTexture(640, 360, 0);
            Texture2D pixels = new Texture2D(640, 360, TextureFormat.RGB24, false);
            int index = 0;
            // The sampler reads running and target through closures, so clearing running after the
            // action is seen on its next poll with no other signal.
            bool running = true;
            // Each sampled frame appends a row and then increments index, so index ends equal to
            // the row count that is logged at the end.
            StringBuilder poses = new StringBuilder("frame,x,y,z,unscaledDt\n");
            // The target's pixels as the next numbered PNG in the folder.
            void Save()
            {
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = target;
                pixels.ReadPixels(new Rect(0f, 0f, 640f, 360f), 0, 0);
                RenderTexture.active = previous;
                File.WriteAllBytes(Path.Combine(folder, $"{name}-{index:0000}.png"), pixels.EncodeToPNG());
            }
            Coroutine sampler = StartCoroutine(CameraCaptureUntil(
                () => target, () => running, () => Save(), SampleEvery, name,
                (unscaled, dt) => { poses.Append($"{index},{unscaled.x.ToString(FloatFormat, Numerals)},{unscaled.y.ToString(FloatFormat, Numerals)},{unscaled.z.ToString(FloatFormat, Numerals)},{dt.ToString(FloatFormat, Numerals)}\n"); ++index; }));
            // Yielding the IEnumerator runs the action as a nested coroutine, and sampling
            // continues until that action has finished.
            yield return action;
            running = false;
            // Lets the current frame finish rendering before the sampler is stopped outright.
            yield return new WaitForEndOfFrame();
            StopCoroutine(sampler);
            File.WriteAllText(Path.Combine(folder, "poses.csv"), poses.ToString());
            target.Release(); Destroy(target); Destroy(pixels);
            Debug.Log($"SelfTest: saved {index} motion frames in {folder}.");
        }

        /// <summary>Seconds between motion samples: 0 samples every frame.</summary>
        const float SampleEvery = 0f;
        /// <summary>How the pose log writes its positions and times: plain and culture-free.</summary>
        const string FloatFormat = "0.#####";
        static readonly System.Globalization.CultureInfo Numerals = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>While running holds, renders the app's camera into the target every `every`
        /// seconds of real time, saves it and logs the camera's position with the frame's
        /// unscaled time.</summary>
        private IEnumerator CameraCaptureUntil(Func<RenderTexture> target, Func<bool> running, Action save,
            float every, string name, Action<Vector3, float> log)
        {
            Camera camera = bootstrap.CameraController.GetComponent<Camera>();
            Debug.Log($"SelfTest: sampling the camera for {name}.");
            while (running())
            {
                RenderTexture shown = camera.targetTexture;
                camera.targetTexture = target();
                camera.Render();
                camera.targetTexture = shown;
                save();
                log(camera.transform.position, Time.unscaledDeltaTime);
                yield return every > 0f ? new WaitForSecondsRealtime(every) : null;
            }
        }

        // ----- Aunty's car goes home at the win -----
        //
        // A cleared place sends the Subaru home, out of view or with the hex fade, never driven under the
        // eye. The camera frames the car while it still stands out, and the wait runs on unscaled seconds,
        // as the fade does.

        private IEnumerator CarGoesHome(SolderaCar car)
        {
            // The null-conditional covers both a missing car object and a car with no transform,
            // and either case fails once and ends the test.
            if (car?.Car == null)
            {
                Check(false, "the Subaru is there to go home");
                yield break;
            }
            // Frames the car only while its move is still pending, that is, when it is neither
            // home nor fading, and keeps the current yaw.
            if (!car.AtHome && !car.Fading)
                bootstrap.CameraController.Frame(car.Car.position, 22f, 0.45f, bootstrap.CameraController.Yaw);
            // realtimeSinceStartup ignores Time.timeScale, so a paused world does not stretch this
            // deadline.
            float expiry = Time.realtimeSinceStartup + 4.0f + 1.4f + 4.0f;
            bool spoken = false;
            // A fade that is still running keeps the loop waiting even after AtHome is true, so
            // the checks read the car's settled state.
            while ((!car.AtHome || car.Fading) && Time.realtimeSinceStartup < expiry)
            {
                // spoken limits the capture to one, taken partway through a fade, and polling
                // pauses while that capture is saved.
                if (!spoken && car.Fading && car.Fade >= 0.45f)
                {
                    spoken = true;
                    yield return SaveTutorialCapture("soldera-win-car-fade");
                }
                yield return null;
            }
            // The position must lie within 0.01 units of HomePosition. When LastMove is null, the
            // message reads "it did not move".
            Check(car.AtHome && !car.Fading && Vector3.Distance(car.Car.position, car.HomePosition) < 0.01f,
                $"the Subaru goes home at the win ({car.LastMove ?? "it did not move"}; at {car.Car.position}, home {car.HomePosition})");
            // A null or any other LastMove fails, because only these two exact strings match the
            // pattern.
            Check(car.LastMove is "off screen" or "hex fade",
                $"it moves only out of view or with the hex fade ({car.LastMove})");
            Check(!car.BlocksTheEyeByTheTruck, "the eye no longer meets a car by the truck hex");
        }

        // ----- the big card: the pause it holds, and its settle -----

        /// <summary>While the big card waits, the tutorial stands paused and the site's clock stands.</summary>
        private IEnumerator CardPauseChecks(string when)
        {
            Hud presentation = bootstrap.Interface;
            SiteController controller = bootstrap.Controller;
            // The device-side hold is checked first. The authority's pause is awaited next,
            // because it arrives later.
            Check(presentation.TeachHoldsTimeForTest && controller.WorldTimeStands,
                $"{when}: the big card waits, and the world's time stands on this device");
            // The property pattern is false while Tutorial is null, so the wait lasts up to 5 s
            // until a paused tutorial appears.
            yield return WaitFor(() => controller.Tutorial is { Paused: true }, 5.0f);
            Check(controller.Tutorial?.Paused == true,
                $"{when}: the authority pauses the tutorial while the big card waits (pausedAt "
                + $"{controller.Tutorial?.PausedAt?.ToString() ?? "none"})");
            // Both values are snapshotted and later compared for exact equality, so any movement
            // of ServerNow or of PausedAt during the wait fails.
            double clockBefore = bootstrap.ServerNow; long? pausedBefore = controller.Tutorial?.PausedAt;
            yield return new WaitForSecondsRealtime(ClickRiseRatio);
            Check(bootstrap.ServerNow == clockBefore && controller.Tutorial?.PausedAt == pausedBefore,
                $"{when}: the site's clock stands while the card waits ({bootstrap.ServerNow - clockBefore:0} ms in 1.5 s; "
                + $"pausedAt {pausedBefore} then {controller.Tutorial?.PausedAt})");
        }

        /// <summary>Aunty's big card, once it stops growing: the card and both its buttons stand whole
        /// inside the interface root's bound on the player's screen.</summary>
        private IEnumerator CardSettled(Torlavex.UI.Hud hud)
        {
            yield return new WaitForSecondsRealtime(WallStartMeters);
            // The check that follows reads the flags again, because WaitFor can end on its 3 s
            // timeout with the card still animating.
            yield return WaitFor(() => !(hud.TeachGrowingForTest || hud.TeachShrinkingForTest), 3.0f);
            Check(!hud.TeachGrowingForTest && !hud.TeachShrinkingForTest,
                $"Aunty's big card stops growing before a press (growing {hud.TeachGrowingForTest}, "
                + $"shrinking {hud.TeachShrinkingForTest})");
            // Extra frames let the layout settle so that the worldBound values read below are
            // current.
            yield return Frames(5);
            Rect screen = hud.InterfaceRoot.worldBound;
            // A missing card or button yields a zero-size default Rect, which whole rejects.
            Rect paper = hud.TeachCardForTest?.worldBound ?? default;
            Rect noThanks = hud.TeachCardForTest?.Q<Button>("teach-skip")?.worldBound ?? default;
            Rect showMe = hud.TeachCardForTest?.Q<Button>("teach-next")?.worldBound ?? default;
            // Each edge gets 1 unit of slack, and both sides must exceed 1. For example, against a
            // screen spanning 0 to 1920, a button ending at 1920.8 passes and one ending at 1921.5
            // fails.
            bool whole(Rect b) => b.width > 1 && b.height > 1 && b.xMin >= screen.xMin - 1
                && b.yMin >= screen.yMin - 1 && b.xMax <= screen.xMax + 1 && b.yMax <= screen.yMax + 1;
            Check(whole(paper) && whole(noThanks) && whole(showMe),
                $"Aunty's bonus card and its buttons stand whole on the screen (paper {paper}, "
                + $"No thanks {noThanks}, Show me {showMe}, in {screen})");
        }

        // ----- the catch-up -----
        //
        // Both sites are opened first and held a moment. Then the authority's clock file is moved on by an
        // hour, the sessions drop, and the return to ʻŌhiʻa Lani must show the catch-up on the loading line
        // (a window of it is saved when a capture directory is set) and land with the session connected.

        private IEnumerator CatchUpTest()
        {
            mouse = Mouse.current ?? InputSystem.AddDevice<Mouse>();
            GameDirector director = bootstrap.Director;
            string clockFile = LaunchArguments.Value("-testClockFile");
            Check(clockFile != null && File.Exists(clockFile), $"-testClockFile names the authority's clock file ({clockFile ?? "none"})");
            Check(director.Current == GameDirector.Mode.Globe, $"the app starts on the globe ({director.Current})");
            // Both reasons are reported before this bail-out, since nothing after this point can
            // run without the clock file and the globe.
            if (clockFile == null || !File.Exists(clockFile) || director.Current != GameDirector.Mode.Globe) yield break;
            // A project's name as the project list shows it.
            string Specs(string id) => director.Globe.Data.ProjectById(id)?.name ?? id;
            foreach (string id in new[] { "ohia-lani", "pacific-flight" })
            {
                // Returns to the globe first when the previous site is still open, so that each
                // project is chosen from the globe.
                if (director.Current == GameDirector.Mode.Site) { director.ReturnToGlobe(); yield return WaitFor(() => director.Current == GameDirector.Mode.Globe, OfflineStartSeconds); }
                yield return ChooseProject(Specs(id));
                yield return WaitForLoad(() => Landed(director, id));
                Check(Landed(director, id), $"{Specs(id)} opens ({director.ProblemShown ?? "no problem"})");
                // A site that fails to open ends the whole test after its problem is saved.
                if (!Landed(director, id)) { yield return SaveProblem(); yield break; }
                yield return new WaitForSecondsRealtime(3.0f);
            }
            director.ReturnToGlobe();
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe, OfflineStartSeconds);
            // The file holds an offset in ms as text, and unreadable content counts as 0. For
            // example, "120000" becomes 3720000, and an unreadable file becomes 3600000.
            long before = long.TryParse(File.ReadAllText(clockFile).Trim(), out long offset) ? offset : 0L;
            File.WriteAllText(clockFile, (before + 3600000L).ToString());
            // Dropping every session makes the reopen connect afresh and meet the moved clock.
            WorldStoreKeeper.DropAll("the catch-up test: as after a restart");
            Debug.Log($"SelfTest: the authority's clock moved on by an hour (offset {before + 3600000L} ms)");
            yield return new WaitForSecondsRealtime(1.0f);
            // Only a problem that differs from this one counts as a failure during the reload.
            string readyProblem = director.ProblemShown;
            yield return ChooseProject(Specs("ohia-lani"));
            float started = Time.realtimeSinceStartup; string firstLine = null, lastLine = null;
            bool caughtUp = false, snapped = false;
            BeginLoad();
            // The loop ends when the site lands, when the shown problem changes, or when
            // LoadGaveUp reports true.
            while (!Landed(director, "ohia-lani") && director.ProblemShown == readyProblem && !LoadGaveUp())
            {
                // caughtUp latches, so a catch-up that ends before landing still counts.
                if (bootstrap.siteId == "ohia-lani" && bootstrap.Session?.CatchUp != null) caughtUp = true;
                string step = LoadingStatus.Step;
                if (step != null && step.StartsWith("Catching up the world"))
                {
                    // firstLine keeps the first catch-up text, and lastLine is overwritten on
                    // every frame that shows one.
                    firstLine ??= step; lastLine = step;
                    // continue skips the extra frame, because saving the window has already
                    // yielded.
                    if (!snapped && CaptureDirectory != null) { snapped = true; yield return SaveWindow("catch-up-line"); continue; }
                }
                yield return null;
            }
            float took = Time.realtimeSinceStartup - started;
            if (director.ProblemShown != readyProblem) yield return SaveProblem();
            Debug.Log($"SelfTest: the return to ʻŌhiʻa Lani took {took:0.0} s; catch-up lines \"{firstLine ?? "none"}\" to \"{lastLine ?? "none"}\".");
            Check(caughtUp, "the server caught up on the hour, and the session got its progress");
            Check(firstLine != null, $"the loading line showed the catch-up ({firstLine ?? "never"})");
            Check(director.ProblemShown == readyProblem, $"no problem dialog ({director.ProblemShown ?? "none"})");
            Check(Landed(director, "ohia-lani"), $"ʻŌhiʻa Lani opens after the catch-up ({took:0.0} s)");
            // At the end the catch-up must be cleared and the session connected, so a load stuck
            // mid-catch-up fails.
            Check(bootstrap.Session?.CatchUp == null && bootstrap.Session?.Connected == true, "the session is connected, and the catch-up has ended");
        }
    }
}
