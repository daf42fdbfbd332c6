/*
 * Runs a launch check of the loading screen against a stored server that cannot be reached, only
 * when the launch arguments ask for it. Before the first scene loads, the dead location is
 * normalized and saved as the player's server setting, so the site starts from it. After the scene
 * loads, a persistent object hosting this component is created. Its helpers click controls,
 * capture screenshots, check the loading screen's lines and buttons, and add every failed
 * expectation to one list. Finish reports that list and quits with exit code 0 or 1.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>
    /// Start Torlavex the way a person would, with a stored server location that nothing answers.
    ///
    /// Off by default, and a test never opens a stored location unless it asks for one.
    ///
    /// -startupServerTest              run the test;
    /// -startupServerTestSaved URL     a location stored where a player's would be, saved before the start
    ///                                 (the default is a 10.255.255.1 address, which nothing answers);
    /// -startupServerTestStay          keep the application running after the test finishes.
    /// </summary>
    public sealed class StartupServerTest : MonoBehaviour
    {
        private readonly List<string> failures = new List<string>();
        private string device = "desktop";
        /// <summary>
        /// The folder for screenshots; while null, Show only logs.
        /// </summary>
        private string shots;
        /// <summary>
        /// The safe-area insets that CheckLayout subtracts from the screen edges.
        /// </summary>
        private InterfaceLayout.Insets safe;
        private float scale = 1f;

        public static bool Requested => LaunchArguments.Has("-startupServerTest");

        /// <summary>The location a stored setting is made of. It must fail to connect, for the record to matter.</summary>
        public static string DeadServer =>
            LaunchArguments.Value("-startupServerTestSaved")
            ?? (Application.isMobilePlatform ? "http://10.255.255.1:7800" : "https://10.255.255.1:7800");

        /// <summary>
        /// Stores the location before the first scene loads, the way a test stores any preference:
        /// the site is built from the stored setting as it starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void SaveDeadServer()
        {
            if (!Requested) return;
            // An address that Normalize rejects is reported and nothing is stored, so the site
            // starts from whatever setting was there before.
            string normalized = ServerSetting.Normalize(DeadServer);
            if (normalized == null)
            {
                Debug.LogError("StartupServerTest: \"" + DeadServer + "\" is not a server address.");
                return;
            }
            var saved = new ServerSetting { Server = normalized, Label = "" };
            saved.Save();
            Log("saved " + normalized + " as the player's server before the start");
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (!Requested) return;
            GameObject host = new GameObject("Startup server test");
            StartupServerTest test = host.AddComponent<StartupServerTest>();
            // Keeps the test alive across scene loads, since the site's scenes may replace the one
            // it started in.
            DontDestroyOnLoad(test.gameObject);
        }

        /// <summary>Waits for the loading screen to give up on the stored server, checks the failed screen and clicks its
        /// first button, then reports.</summary>
        private IEnumerator Start()
        {
            shots = LaunchArguments.Value("-selfTestCaptures");
            device = InterfaceLayout.LaunchProfile?.Name ?? device;
            LoadingScreen screen = null;
            // The screen comes up with the start; it ends either failed or gone with the start's end.
            yield return Wait(() => FindFirstObjectByType<LoadingScreen>() != null, 10f);
            yield return Wait(() => (screen = FindFirstObjectByType<LoadingScreen>()) == null || screen.Failure != null, LoadingScreen.StuckSeconds + 40f);
            if (screen?.Failure == null) { Finish("the loading screen never says that the stored server " + DeadServer + " cannot be reached"); yield break; }
            Log("the loading screen says: " + screen.Failure.Replace('\n', '|'));
            scale = screen.Panel != null ? screen.Panel.scale : 1f;
            safe = InterfaceLayout.SafeInsets(scale);
            yield return Show("failed");
            CheckLayout(screen, "failed");
            yield return Click(screen.ActionButtons().FirstOrDefault(), "the failed screen's first button");
            Finish(null);
        }

        /// <summary>Asks the server the way a phone does: the probe a player waits on at the door.</summary>
        public static IEnumerator AskServer(AuthorityConfig config)
        {
            // Polls the task once per frame rather than blocking, so the main thread keeps
            // rendering while the probe waits.
            Task<string> asking = new AuthorityClient(config, null).CheckHealthAsync(CancellationToken.None);
            while (!asking.IsCompleted) yield return null;
            // A null result means the probe succeeded; any text is the failure, thrown so the
            // calling coroutine stops. If the task itself faults, reading Result rethrows that
            // fault wrapped in an AggregateException.
            if (asking.Result != null)
                throw new AuthorityException(asking.Result
                    + " (the startup server test asks the server at the start, as a phone does).", fatal: true, problem: SiteProblem.Unreachable);
        }

        /// <summary>
        /// Every line inside the safe area, none running past its box, and no two buttons on top of each other.
        /// </summary>
        private void CheckLayout(LoadingScreen screen, string state)
        {
            VisualElement root = screen.Root;
            if (root == null) { failures.Add(state + ": the screen has no root."); return; }
            UnityEngine.Rect screenRect = root.worldBound;
            // Each bound is widened by 1 pt so rounding at the safe edge does not fail; the
            // messages undo that tolerance when they print the bounds.
            float left = screenRect.xMin + safe.Left - 1, right = screenRect.xMax - safe.Right + 1, bottom = screenRect.yMax - safe.Bottom + 1;
            List<string> outside = new List<string>();
            List<string> overflow = new List<string>();
            // Only lines that are displayed, visible, of non-zero width and not empty are checked.
            List<TextElement> lines = root.Query<TextElement>().Where(text =>
                text.resolvedStyle.display != DisplayStyle.None && text.visible
                && text.worldBound.width > 0 && !string.IsNullOrEmpty(text.text)).ToList();
            foreach (TextElement text in lines)
            {
                UnityEngine.Rect box = text.worldBound;
                if (box.xMin < left || box.xMax > right)
                    outside.Add(string.Format("\"{0}\" {1:0}–{2:0}", Short(text.text), box.xMin, box.xMax));
                float needed = text.MeasureTextSize(text.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
                // Only no-wrap lines can overflow, since wrapping text breaks onto more rows. A 1
                // pt slack applies: needing 120 with 119.5 available still passes.
                if (text.resolvedStyle.whiteSpace == WhiteSpace.NoWrap && needed > text.contentRect.width + 1f)
                    overflow.Add(string.Format("\"{0}\" needs {1:0}, has {2:0}", Short(text.text), needed, text.contentRect.width));
            }
            Expect(outside.Count == 0, string.Format("{0}: every line and button is inside the safe area, {1:0} to {2:0} ({3})",
                state, left + 1, right - 1, outside.Count == 0 ? lines.Count + " checked" : string.Join("; ", outside)));
            Expect(overflow.Count == 0, state + ": no line runs past its box (" + (overflow.Count == 0 ? "none" : string.Join("; ", overflow)) + ")");

            List<Button> buttons = screen.ActionButtons();
            List<string> pairs = new List<string>();
            // Compares each pair once, so n buttons give n(n−1)/2 checks.
            for (int i = 0; i < buttons.Count; i++)
                for (int j = i + 1; j < buttons.Count; j++)
                    if (buttons[i].worldBound.Overlaps(buttons[j].worldBound)) pairs.Add(buttons[i].text + " and " + buttons[j].text);
            Expect(pairs.Count == 0, state + ": no two buttons overlap (" + (pairs.Count == 0 ? "none" : string.Join("; ", pairs)) + ")");

            // No scrolling to the headline actions: the first button the player reads is fully visible.
            Button first = buttons.FirstOrDefault();
            // Both checks need a first button, so a screen with no action buttons fails. The 43.5
            // height lets a 44 pt button that rounds down slightly still pass.
            Expect(first != null && first.worldBound.yMax <= bottom && first.worldBound.height >= 43.5f, string.Format(
                "{0}: the first button shows without scrolling and is at least 44 pt tall ({1}: {2:0}–{3:0}, bottom {4:0})",
                state, first?.text, first?.worldBound.yMin, first?.worldBound.yMax, bottom - 1));
            Log(string.Format("{0}: {1} buttons, {2}; screen {3:0}×{4:0} pt", state, buttons.Count,
                string.Join(", ", buttons.Select(b => string.Format("{0} {1:0}×{2:0}", b.text, b.worldBound.width, b.worldBound.height))), screenRect.width, screenRect.height));
        }

        private static string Short(string text) => text.Length > 40 ? text.Substring(0, 40) + "…" : text;

        private IEnumerator Click(VisualElement control, string what)
        {
            // A missing control counts as a failure instead of stopping the test.
            if (control == null) { failures.Add("there is no " + what + " to click."); yield break; }
            if (InterfaceClick.Click(control, EventModifiers.None, 1) == null)
                failures.Add("the click on " + what + " does not reach it (" + InterfaceClick.WhyNot(control) + ").");
            else
                Log("clicked " + what);
            // Waits three frames whether or not the click landed, so the screen can react before
            // the next check.
            yield return Frames(3);
        }

        private IEnumerator Show(string name)
        {
            Log("showing " + name);
            // Skipped in batch mode or with no folder, but the step is still logged.
            if (shots == null || Application.isBatchMode) yield break;
            // Waits for the end of the frame so the capture holds the finished image.
            yield return new WaitForEndOfFrame();
            Texture2D frame = ScreenCapture.CaptureScreenshotAsTexture();
            if (frame == null) yield break;
            Directory.CreateDirectory(shots);
            string file = "startup-" + device + "-" + name + ".png";
            File.WriteAllBytes(Path.Combine(shots, file), frame.EncodeToPNG());
            Log(string.Format("saved {0} ({1}×{2})", file, frame.width, frame.height));
            // Frees the captured texture, since each call allocates a new one.
            Destroy(frame);
        }

        private void Expect(bool passed, string step)
        {
            // A period is added to the step text, so the failure reads as a sentence in the final
            // report.
            if (!passed) failures.Add(step + ".");
            Log((passed ? "PASS " : "FAIL ") + step);
        }

        private static IEnumerator Wait(System.Func<bool> done, float seconds)
        {
            // Ends on the condition or on the timeout, in real time, without saying which; the
            // caller must check the condition again.
            float started = Time.realtimeSinceStartup;
            while (!done() && Time.realtimeSinceStartup - started < seconds) yield return null;
        }

        private static IEnumerator Frames(int count)
        {
            for (int n = 0; n < count; n++) yield return null;
        }

        private static void Log(string text) => Debug.Log("StartupServerTest: " + text);

        private void Finish(string fatal)
        {
            // A fatal reason joins the list, so it is reported and changes the exit code like any
            // other failure.
            if (fatal != null) failures.Add(fatal);
            foreach (string failure in failures) Debug.LogError("StartupServerTest: FAILED " + failure);
            Log(failures.Count == 0 ? "all steps passed" : failures.Count + " step(s) failed");
            // Also prints the result in the player self-test's wording when that test was
            // requested too.
            if (PlayerSelfTest.Requested)
                Debug.Log(failures.Count == 0 ? "SelfTest: all steps passed."
                    : $"SelfTest: {failures.Count} step(s) failed.");
            // Exits with 1 on any failure unless asked to stay running.
            if (!LaunchArguments.Has("-startupServerTestStay")) Application.Quit(failures.Count == 0 ? 0 : 1);
        }
    }
}
