/*
 * Runs only when the game is launched with -serverPickerTest. It clears the saved server, waits
 * for the server picker to appear, and walks it the way a player would, checking the red error box
 * after each step and checking that no access-code text is shown. The mode decides how far it
 * goes. old-code stops once a server that asks for a code has been turned away and nothing was
 * saved. open and unreachable go on to click Connect, check the saved server, and wait for a
 * player session's world. Every check adds to the shared failures list instead of stopping, and
 * Finish reports the list and sets the exit code from it.
 */
using System;
using System.Collections;
using System.IO;
using Torlavex.Net;
using Torlavex.UI;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// `-serverPickerTest`: drives the server picker as a player would reach it, with the test server and run mode
    /// taken from its -serverPickerTest* launch arguments. Open, no access code anywhere; old-code, a server that still
    /// asks for one; unreachable, no world server answers when the game opens. Starts from a cleared server setting.
    /// Screenshots by -serverPickerTestCaptureDir.
    /// </summary>
    public sealed class ServerPickerTest : MonoBehaviour
    {
        /// <summary>
        /// Checks keep running after a failure so that one run reports every broken step. Finish
        /// turns the count into the exit code: 0 when empty, 1 otherwise.
        /// </summary>
        private readonly System.Collections.Generic.List<string> failures = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Real seconds that each Show call pauses, with or without a screenshot.
        /// </summary>
        private float hold;
        /// <summary>
        /// Show writes pictures only while this is not null.
        /// </summary>
        private string shots;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Without the flag nothing is created. DontDestroyOnLoad keeps the test alive while
            // the game changes scenes.
            if (!LaunchArguments.Has("-serverPickerTest")) return;
            DontDestroyOnLoad(new GameObject("Server picker test").AddComponent<ServerPickerTest>().gameObject);
        }

        private IEnumerator Start()
        {
            // Parsed with the invariant culture so "2.5" reads the same on every locale. A missing
            // or unreadable value such as "abc" leaves the hold at 4 seconds.
            hold = float.TryParse(LaunchArguments.Value("-serverPickerTestHold"),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 4;
            shots = PlayerSelfTest.CaptureDirectoryFor(LaunchArguments.All, Application.persistentDataPath, out var problem);
            // A problem with the capture folder is only logged and never counts as a failed step.
            if (problem != null) Log(problem);

            var server = LaunchArguments.Value("-serverPickerTestServer");
            // With no mode given, the run takes the open path.
            var mode = LaunchArguments.Value("-serverPickerTestMode") ?? "open";
            if (server == null)
            {
                Finish("-serverPickerTestServer is required.");
                yield break;
            }
            if (mode != "open" && mode != "unreachable" && mode != "old-code")
            {
                Finish($"-serverPickerTestMode must be open, unreachable or old-code, not \"{mode}\".");
                yield break;
            }
            Log($"mode {mode}, test server {server}");

            // Starting with nothing saved lets the check after Connect tell a save made by this
            // run from an earlier one.
            ServerSetting.ClearSaved();
            // `unreachable`: no server answers, so the game has to open its own picker, which may take
            // longer. `open` and `old-code`: the picker is expected soon after launch.
            float waited = 0, limit = mode == "unreachable" ? 120 : 30;
            // Unscaled time keeps the timeout counting even when the game's time scale is zero.
            while (ServerPicker.Current == null && waited < limit)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            var picker = ServerPicker.Current;
            if (picker == null)
            {
                Finish(mode == "unreachable"
                    ? "The server picker did not open by itself within 120 s, though no server answers at the launch's address."
                    : "The server picker did not open within 30 s of launch (-serverPicker).");
                yield break;
            }
            yield return null;
            yield return null;
            ExpectNoCode(picker, "first page");
            if (mode == "unreachable")
            {
                // In unreachable mode the picker must have opened by itself for that reason, and
                // its title must contain the quoted words.
                Expect(picker.OpenedForUnreachable && picker.ErrorTitle != null && picker.ErrorTitle.Contains("No world server answers"),
                    $"unreachable: the picker opened by itself and says no world server answers (it says \"{picker.ErrorTitle ?? "nothing"}\")");
                yield return Show("unreachable-opened");
            }
            else
            {
                yield return Show("first-launch");
            }

            // A click that the game's hit test does not deliver is recorded, but the run goes on
            // and the next Expect shows its effect.
            yield return Click(picker.OptionButton(ServerPicker.Choice.Lan), "\"A server on this network\"");
            Expect(picker.Selected == ServerPicker.Choice.Lan, $"the click on \"A server on this network\" selects it (selected: {picker.Selected})");
            if (mode == "open")
            {
                // Before an open server: an address where nothing answers is not called wrong.
                picker.SetAddress("10.255.255.1");
                // Either outcome is accepted here, and the title needs to contain only one of the
                // two phrases.
                yield return Connect(picker, "unreachable-address",
                    new[] { ServerCheck.Outcome.Unreachable, ServerCheck.Outcome.NotAServer }, new[] { "Can't reach", "plain HTTP" });
                ExpectNoCode(picker, "after an address where nothing answers");
            }
            picker.SetAddress(server);
            if (mode == "old-code")
            {
                // A server that still asks for a code: the picker must not grow one, and it changes nothing.
                yield return Connect(picker, "old-code", new[] { ServerCheck.Outcome.OldCodeServer }, new[] { "still asks for an access code" });
                ExpectNoCode(picker, "after a server that still asks for a code");
                // old-code ends here; Finish(null) passes only if nothing failed earlier.
                Expect(!picker.Finished && ServerSetting.LoadSaved() == null, "old-code: the picker stays open and saves nothing");
                Finish(null);
                yield break;
            }
            // A null result from InterfaceClick.Click means the click did not land on Connect.
            if (InterfaceClick.Click(picker.ConnectButton) is not { } connectTarget)
                failures.Add($"connect: the click on Connect does not reach it ({InterfaceClick.WhyNot(picker.ConnectButton)}).");
            var start = Time.realtimeSinceStartup;
            while (picker != null && !picker.Finished && Time.realtimeSinceStartup - start < 20) yield return null;
            if (picker != null && !picker.Finished)
                failures.Add($"connect: the picker did not accept the server ({picker.ErrorTitle ?? "no error shown"}).");
            else
                Log("connect: the picker accepted the server and closes");

            var saved = ServerSetting.LoadSaved();
            // The saved value is compared with the normalized form of the argument, so a
            // difference in formatting alone is not a failure.
            if (saved == null || saved.Server != ServerSetting.Normalize(server))
                failures.Add($"connect: the saved server is {saved?.Server ?? "missing"}, not {server}.");
            else
                Log($"saved {saved.Server}");

            // The world comes from the server the picker connected to, as a player.
            var bootstrap = FindFirstObjectByType<SiteBootstrap>();
            // bootstrap is looked up once, before this wait. If it is null, the wait runs the full
            // 120 s and the checks below report "no site". The BaseUrl test makes sure the world
            // came from this server rather than from another session.
            yield return Wait(() => bootstrap != null && bootstrap.Session?.World != null && bootstrap.Session.Client?.UserId != null
                                    && bootstrap.Session.Client.BaseUrl == ServerSetting.Normalize(server), 120);
            var identity = bootstrap?.Session?.Client?.UserId;
            // A world alone is not enough: the session's user id must also start with "player:".
            if (identity == null || bootstrap.Session.World == null)
                failures.Add($"connect: no world snapshot after 120 s ({bootstrap?.Status ?? "no site"}).");
            else if (!identity.StartsWith("player:"))
                failures.Add($"connect: the session's owner is {identity}, not a player identity.");
            else
                Log($"connected as a player to {bootstrap.Session.Client.BaseUrl}; the world arrived");
            // Held a moment, so a request that fails later has shown itself.
            yield return new WaitForSecondsRealtime(5);
            // The error is read only after the five-second pause, so a request that failed during
            // the pause is caught.
            var sessionError = bootstrap?.Session?.LastError;
            if (sessionError != null) failures.Add($"connect: a later request failed ({sessionError.Message}).");
            yield return Show("connected");
            Finish(null);
        }

        /// <summary>
        /// Each step is logged as PASS or FAIL. Only failures are stored, with a full stop added.
        /// </summary>
        private void Expect(bool passed, string step)
        {
            if (!passed) failures.Add(step + ".");
            Log((passed ? "PASS " : "FAIL ") + step);
        }

        /// <summary>No access code anywhere in the picker: no field, label or button.</summary>
        private void ExpectNoCode(ServerPicker picker, string when)
        {
            // A picker without a UIDocument fails this check, because the Expect below requires
            // the document to exist.
            var document = picker.GetComponent<UnityEngine.UIElements.UIDocument>()?.rootVisualElement;
            var found = new System.Collections.Generic.List<string>();
            document?.Query<UnityEngine.UIElements.TextElement>().ForEach(text =>
            {
                // The red one-line box stays in the tree, hidden, and the warning about an old
                // server is red text in it: that is shown only on the matching failure.
                if (text.text != null && text.text.ToLowerInvariant().Contains("access code") && !IsInErrorBox(text)) found.Add(text.text);
            });
            Expect(document != null && found.Count == 0, $"{when}: the picker has no access code field ({(found.Count == 0 ? "none" : string.Join(" | ", found))})");
        }

        /// <summary>Inside the error box.</summary>
        private static bool IsInErrorBox(UnityEngine.UIElements.VisualElement element)
        {
            // The box itself is `server-error`; what it says is one of its labels, not a class
            // of its own, so walking up to the box is how this tells it from a real field.
            for (var box = element; box != null; box = box.parent)
                if (box.ClassListContains("server-error")) return true;
            return false;
        }

        /// <summary>Through the game's hit test onto the control.</summary>
        private IEnumerator Click(UnityEngine.UIElements.VisualElement control, string what)
        {
            // The one-frame yield lets the UI handle the click before the caller reads the
            // picker's state.
            if (InterfaceClick.Click(control) is null)
                failures.Add($"the click on {what} does not reach it ({InterfaceClick.WhyNot(control)}).");
            yield return null;
        }

        /// <summary>
        /// Runs the click and waits for the check to finish.
        /// </summary>
        private IEnumerator Connect(ServerPicker picker, string name, ServerCheck.Outcome[] expected, string[] titleParts)
        {
            yield return Click(picker.ConnectButton, $"Connect ({name})");
            // After 20 s the wait gives up even if the check is still running. LastResult may then
            // be missing or an older result, and the test below reports it.
            yield return Wait(() => !picker.Checking, 20);
            var result = picker.LastResult;
            // The title is checked only when the outcome was one of those expected, so each
            // Connect records at most one failure.
            if (result == null || Array.IndexOf(expected, result.Outcome) < 0)
                failures.Add($"{name}: expected {string.Join(" or ", expected)}, got {result?.Outcome.ToString() ?? "no result"} ({result?.Title}; {result?.Detail}).");
            // The title names what is wrong.
            else if (picker.ErrorTitle == null || !Array.Exists(titleParts, part => picker.ErrorTitle.Contains(part)))
                failures.Add($"{name}: the red box shows \"{picker.ErrorTitle ?? "nothing"}\", which contains none of \"{string.Join("\", \"", titleParts)}\".");
            Log($"{name}: {picker.ErrorTitle}");
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Show(name);
        }

        private IEnumerator Show(string name)
        {
            Log($"showing {name}");
            // Screenshots are skipped in batch mode. Waiting for the end of the frame means the
            // capture holds the fully drawn frame.
            if (shots != null && !Application.isBatchMode)
            {
                yield return new WaitForEndOfFrame();
                var picture = ScreenCapture.CaptureScreenshotAsTexture();
                if (picture != null)
                {
                    Directory.CreateDirectory(shots);
                    File.WriteAllBytes(Path.Combine(shots, $"picker-{name}.png"), picture.EncodeToPNG());
                    Log($"saved picker-{name}.png ({picture.width}×{picture.height})");
                    // The captured texture is destroyed once it has been written to disk.
                    Destroy(picture);
                }
            }
            // The hold applies even when no picture was taken.
            yield return new WaitForSecondsRealtime(hold);
        }

        /// <summary>
        /// Wait does not report whether the condition came true; callers read the state again
        /// afterwards.
        /// </summary>
        private static IEnumerator Wait(Func<bool> done, float seconds)
        {
            var start = Time.realtimeSinceStartup;
            while (!done() && Time.realtimeSinceStartup - start < seconds) yield return null;
        }

        private static void Log(string text) => Debug.Log("ServerPickerTest: " + text);

        /// <summary>
        /// A null fatal adds nothing, so Finish(null) reports only what was already collected. The
        /// process stays open only when -serverPickerTestStay is given.
        /// </summary>
        private void Finish(string fatal)
        {
            if (fatal != null) failures.Add(fatal);
            foreach (var failure in failures) Debug.LogError("ServerPickerTest: FAILED " + failure);
            Log(failures.Count == 0 ? "all steps passed" : $"{failures.Count} step(s) failed");
            // The extra SelfTest line appears only when the wider self-test was requested.
            if (PlayerSelfTest.Requested)
                Debug.Log(failures.Count == 0 ? "SelfTest: all steps passed." : $"SelfTest: {failures.Count} step(s) failed.");
            if (!LaunchArguments.Has("-serverPickerTestStay")) Application.Quit(failures.Count == 0 ? 0 : 1);
        }
    }
}
