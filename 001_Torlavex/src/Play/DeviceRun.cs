/*
 * Runs one device measurement, or sends a report an earlier run left behind, from a component
 * created before the first scene loads and kept across scene loads. Update drives the run through
 * its states. First comes a notice that counts down or is declined by a tap. After that, taps,
 * fatal log errors, the time limit and periodic samples are watched. The game's own code waits on
 * Gate, WaitForWorld and Finish. Every ending writes an event to the state folder, may package and
 * send a report, and then quits. The static instance is shared by all of this, and the gateOpen,
 * finished and stopReason flags decide which branch Update takes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>
    /// Only one instance exists, created by Install. It has no meaning when placed in a scene by
    /// hand, because its folder and run stay null there.
    /// </summary>
    public sealed class DeviceRun : MonoBehaviour
    {
        /// <summary>How long the notice waits before the run begins by itself.</summary>
        const float NoticeSeconds = 20f;

        /// <summary>How long the stopped screen stays before the game closes.</summary>
        const float StoppedSeconds = 6f;

        /// <summary>How long a report has to be sent.</summary>
        const float SendSeconds = 60f;
        /// <summary>
        /// Sample schedules its next call this many seconds ahead, so a long run gets a reading
        /// about twice a minute.
        /// </summary>
        const float SampleSeconds = 30f;

        /// <summary>How soon after the start the unreported reports are sent.</summary>
        const float ReportAfterSeconds = 15f;

        /// <summary>How long the world has to arrive before the run stops.</summary>
        const float WorldSeconds = 60f;
        /// <summary>
        /// The run deadline is the expected minutes times 60 times this factor: -deviceRunMinutes
        /// 10 gives 1800 s after the gate opens. Without the flag, ReportAfterSeconds (15) is used
        /// as the minutes, giving 2700 s.
        /// </summary>
        const float LimitTimes = 3f;

        /// <summary>How long the supervisor has to collect and send the result file.</summary>
        const float EndSeconds = 600f;

        /// <summary>Enough of the result file to read, and little enough to send.</summary>
        const int ResultLimit = 1500000;

        /// <summary>How many problems are kept with a report.</summary>
        const int ProblemsKept = 10;

        /// <summary>
        /// The value is parsed with the invariant culture for the deadline, and it is shown as
        /// typed in the notice.
        /// </summary>
        const string MinutesFlag = "-deviceRunMinutes";
        /// <summary>
        /// Seconds after the first frame at which TestTap fakes a touch; it fires at most once.
        /// </summary>
        const string TestTapFlag = "-deviceRunTestTap";

        /// <summary>The markers in the result file, for the supervisor to find.</summary>
        public const string ResultStart = "---- device run result file:";
        /// <summary>
        /// LogWith puts the result file between ResultStart and this marker, so a reader of the log
        /// can cut it back out.
        /// </summary>
        public const string ResultEnd = "---- end of the device run result file";

        /// <summary>
        /// Set only by Install and cleared in OnDestroy; every static entry point checks it, so
        /// without a run they return at once.
        /// </summary>
        static DeviceRun instance;

        /// <summary>
        /// A value below zero means the countdown has not begun; Update sets it on its first frame
        /// before the gate, and Returned clears it again.
        /// </summary>
        float noticeFrom = -1;
        /// <summary>
        /// Reset to -1 once the tap fires, so the tap is given only once.
        /// </summary>
        float testTapAt = -1;
        /// <summary>
        /// Null when the launch only sends leftover reports; most of the run logic checks this
        /// first.
        /// </summary>
        string run;
        string place;
        string start;
        string folder;
        bool gateOpen;
        bool finished;
        /// <summary>
        /// Decides whether the notice starts with a thank-you for the previous run.
        /// </summary>
        bool lastRunCounted;
        /// <summary>
        /// The first reason wins: Stop ignores later calls once this is set.
        /// </summary>
        string stopReason;
        /// <summary>
        /// Written from the log callback and acted on by Update on a later frame, so a fatal error
        /// stops the run from the normal frame loop.
        /// </summary>
        string failure;
        float nextSample;
        float firstFrameAt;
        /// <summary>
        /// Left at MaxValue until OpenGate, so no time limit applies while the notice is up.
        /// </summary>
        float runDeadline = float.MaxValue;
        /// <summary>
        /// Zero means no forced quit is due; Stop and FinishRun set it, and Update quits once it is
        /// reached.
        /// </summary>
        float endBy;
        /// <summary>
        /// Stays at its default until OpenGate sets it, so sample and summary seconds count from
        /// the moment the gate opens.
        /// </summary>
        DateTime startedAt;
        readonly List<string> problems = new List<string>();
        readonly JArray samples = new JArray();
        UIDocument document;
        PanelSettings panel;
        Label label;

        /// <summary>True while this launch is a device run.</summary>
        public static bool Active => instance != null && instance.run != null;

        /// <summary>True once the run has stopped and says so.</summary>
        public static bool Stopped => instance != null && instance.stopReason != null;

        /// <summary>
        /// Runs before the first scene so the game's startup code can already see Active and wait
        /// on Gate.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            var run = LaunchArguments.Value("-deviceRun");
            // A folder chosen by DeviceRunQueue takes precedence over the launch argument.
            var folder = DeviceRunQueue.Folder ?? LaunchArguments.Value("-deviceRunFolder");
            if (folder == null)
            {
                // A run id without a folder would have nowhere to record its events, so the game
                // falls back to a normal launch.
                if (run != null)
                {
                    Debug.LogError("Device run " + run + ": no folder for its state (-deviceRunFolder), so it would not be recorded. It plays as a plain run.");
                }
                return;
            }
            // Nothing to do, and nothing to report.
            if (run == null && DeviceRunQueue.Unreported(folder).Count == 0) return;

            // DontDestroyOnLoad keeps the run and its subscriptions alive across scene loads.
            var host = new GameObject("Device run");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<DeviceRun>();
            instance.folder = folder;
            instance.run = run;
            // The place is shown in the notice with the slash read as "of", so the default reads
            // "1 of 1".
            instance.place = LaunchArguments.Value("-deviceRunPlace") ?? "1/1";
            instance.start = LaunchArguments.Value("-deviceRunStart") ?? "1";
        }

        /// <summary>
        /// Both events are static, so OnDestroy must remove these handlers or a destroyed component
        /// would still receive quit and log calls.
        /// </summary>
        void Awake()
        {
            Application.quitting += OnQuitting;
            Application.logMessageReceived += OnLog;
        }

        void OnDestroy()
        {
            Application.quitting -= OnQuitting;
            Application.logMessageReceived -= OnLog;
            // Cleared only if it still points here, so a second instance that is destroyed cannot
            // clear a live one.
            if (instance == this) instance = null;
            // The panel is an asset created in code, so it is not destroyed along with the
            // GameObject and needs its own Destroy.
            if (panel != null) Destroy(panel);
        }

        void Start()
        {
            // A launch without a run exists only to send leftovers, and it sends only records at
            // least 15 s old.
            if (run == null)
            {
                // A report left by a run that never played, sent behind its own screen.
                StartCoroutine(SendUnreported(ReportAfterSeconds, goAway: true));
                return;
            }
            // Keeps the screen awake for the whole unattended run.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            // This is the reference point for the test tap timing.
            firstFrameAt = Time.realtimeSinceStartup;
            if (float.TryParse(LaunchArguments.Value(TestTapFlag), NumberStyles.Float, CultureInfo.InvariantCulture, out var tapAt))
                testTapAt = tapAt;
            // Records marked "reported" are dropped first, so the check below sees only the run
            // events.
            var before = DeviceRunQueue.ReadState(folder).Where(record => record.Event != "reported").ToList();
            // This looks at the next-to-last remaining record. With fewer than two records it
            // stays false.
            lastRunCounted = before.Count >= 2 && before[^2].Event == "counted";
            Debug.Log("Device run " + run + ": offered, place " + place + ", start " + start
                + ", build " + BuildInfo.Id + ", device " + SystemInfo.deviceModel + ".");
            // Shows the notice; Update then drives its countdown.
            BuildScreen();
        }

        /// <summary>Holds the game until the player starts the run or the notice runs out.</summary>
        public static IEnumerator Gate()
        {
            while (instance != null && !instance.gateOpen) yield return null;
        }

        /// <summary>Waits for the world, and stops the run when there is none.</summary>
        public static IEnumerator WaitForWorld(SiteBootstrap bootstrap)
        {
            // Uses real time, so a paused or slowed time scale does not stretch the wait.
            var deadline = Time.realtimeSinceStartup + WorldSeconds;
            // The loop also ends if the instance is destroyed or the session reports an error, not
            // only on timeout.
            while (instance != null && bootstrap.View?.World == null && bootstrap.ConnectionError == null
                && Time.realtimeSinceStartup < deadline) yield return null;
            // Either there is no run left to stop, or the world arrived and the run goes on.
            if (instance == null || bootstrap.View?.World != null) yield break;
            if (bootstrap.ConnectionError == null)
            {
                // The timeout is reported as "no-world", the same kind as an uninhabited address.
                instance.Stop(string.Format("No world arrived within {0:0} s.", WorldSeconds), "no-world");
                yield break;
            }
            // The address had no world, so say so as the device sees it, and why.
            var problem = bootstrap.ConnectionProblem == Net.SiteProblem.Uninhabited ? "no-world" : "not-counted";
            // Any other connection problem is recorded as "not-counted".
            instance.Stop("The world session stopped: " + bootstrap.ConnectionError, problem);
        }

        /// <summary>Collects the device's result and sends it centrally, before the game closes.</summary>
        public static IEnumerator Finish(SiteBootstrap bootstrap, string output, string resultFile)
        {
            // The path is built from the output folder and the file name the caller gives.
            if (instance != null) yield return instance.FinishRun(bootstrap, Path.Combine(output, resultFile));
        }

        /// <summary>
        /// The forced quit is checked before anything else, so it applies even after the run has
        /// stopped or finished.
        /// </summary>
        void Update()
        {
            // Past the end the game closes: the supervisor has had its time.
            if (endBy > 0f && Time.realtimeSinceStartup >= endBy)
            {
                // Cleared first so the quit is requested only once, even if more frames run.
                endBy = 0f;
                Debug.LogWarning("Device run " + run + ": its end took too long, so the game closes.");
                Application.Quit(0);
                return;
            }
            // From here on, only a live run that has not ended is handled.
            if (run == null || finished || stopReason != null) return;

            // Example: firstFrameAt 3.0 and a flag of 40 fire the tap on the first frame at or
            // after 43.0 s.
            if (testTapAt >= 0f && Time.realtimeSinceStartup - firstFrameAt >= testTapAt)
            {
                testTapAt = -1;
                TestTap();
            }

            // Pointer.current covers both touch and mouse. Without a pointer device, nothing
            // counts as a tap.
            var tapped = Pointer.current?.press.wasPressedThisFrame ?? false;
            if (!gateOpen)
            {
                // The countdown starts on the first frame before the gate. This also happens again
                // after Returned clears it.
                if (noticeFrom < 0f) noticeFrom = Time.realtimeSinceStartup;
                // A tap during the notice declines the run instead of stopping it.
                if (tapped) { Decline(); return; }
                // Example: noticeFrom 2.0 and now 7.3 give 14.7 s left, which is shown as 15.
                var left = NoticeSeconds - (Time.realtimeSinceStartup - noticeFrom);
                if (left <= 0f) { OpenGate(); return; }
                if (label != null) label.text = NoticeText(Mathf.CeilToInt(left));
                return;
            }

            // Once the run has begun, any tap stops it, including the one TestTap queues.
            if (tapped) { Stop("The screen was touched."); return; }
            if (failure != null) { Stop(failure); return; }
            if (Time.realtimeSinceStartup >= runDeadline)
            {
                Stop("The run took far longer than it should, so it was stopped.");
                return;
            }
            // Also runs on the first frame after OpenGate only if its own Sample call has already
            // passed.
            if (Time.realtimeSinceStartup >= nextSample) Sample();
        }

        /// <summary>A touch the tests give the device, since they cannot reach the screen.</summary>
        static void TestTap()
        {
            Debug.Log("Device run: the test tap.");
            // The touchscreen is preferred, and the mouse is used only where there is none. At
            // most one fake press is queued.
            var touchscreen = Touchscreen.current;
            if (touchscreen != null)
            {
                // A touch that begins at a fixed point. The Input System applies it on a later
                // update, where Update's press check sees it.
                InputSystem.QueueStateEvent(touchscreen, new TouchState
                {
                    touchId = 1,
                    phase = UnityEngine.InputSystem.TouchPhase.Began,
                    position = new Vector2(100f, 100f),
                    pressure = 1f,
                });
                return;
            }
            var mouse = Mouse.current;
            if (mouse != null)
            {
                // The left button is pressed at the same point; nothing releases it here.
                var state = new MouseState { position = new Vector2(100f, 100f) }
                    .WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Left, true);
                InputSystem.QueueStateEvent(mouse, state);
            }
        }

        void OnApplicationPause(bool paused)
        {
            // Both pause and focus loss lead to Left, and both returns lead to Returned.
            if (paused) Left("The app left the screen: the device locked, another app opened, or a call came in.");
            else Returned();
        }

        void OnApplicationFocus(bool focused)
        {
            if (!focused) Left("The app lost the focus: Control Center, the notification list or a call was over it.");
            else Returned();
        }

        void Left(string reason)
        {
            // A pause before the decision is left alone: the player may read the notice first.
            if (run != null && gateOpen && !finished) Stop(reason);
        }

        /// <summary>
        /// Coming back during the notice restarts the full countdown instead of going on from where
        /// it was.
        /// </summary>
        void Returned()
        {
            if (run != null && !gateOpen) noticeFrom = -1f;
        }

        /// <summary>
        /// startedAt is set before the "started" record, so every later sample and summary counts
        /// from the same moment.
        /// </summary>
        void OpenGate()
        {
            startedAt = DateTime.UtcNow;
            // Without a "started" record the run would be lost, so the game quits with exit code 1
            // instead of measuring.
            if (!Record("started", null))
            {
                finished = true;
                Application.Quit(1);
                return;
            }
            // The notice UI is torn down completely; BuildScreen creates a new panel if a stopped
            // screen is needed later.
            Destroy(document);
            Destroy(panel);
            document = null;
            panel = null;
            label = null;
            gateOpen = true;
            var minutes = float.TryParse(LaunchArguments.Value(MinutesFlag), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed : ReportAfterSeconds;
            // Example: a flag of 12 gives 12 × 60 × 3 = 2160 s from now.
            runDeadline = Time.realtimeSinceStartup + minutes * 60f * LimitTimes;
            Debug.Log("Device run " + run + ": started, place " + place + ", start " + start + ".");
            // The first sample is taken at 0 s, and it also sets the next sample time.
            Sample();
        }

        void Decline()
        {
            // Set first, so Update does nothing more while the quit takes effect.
            finished = true;
            Record("declined", null);
            Debug.Log("Device run " + run + ": declined. The next start plays normally.");
            Application.Quit(0);
        }

        void Stop(string reason, string kind = null)
        {
            if (stopReason != null) return;
            stopReason = reason;
            // The supervisor gets EndSeconds to collect things before Update forces the quit.
            endBy = Time.realtimeSinceStartup + EndSeconds;
            // Callers that pass no kind are recorded as "not-counted".
            Record(kind ?? "not-counted", reason);
            Debug.Log("Device run " + run + ": stopped, does not count. " + reason);
            StartCoroutine(StopAndQuit());
        }

        /// <summary>Records an event, and says so where a run can be lost without one.</summary>
        bool Record(string kind, string reason)
        {
            // Only I/O and access errors are turned into false; any other exception reaches the
            // caller.
            try
            {
                DeviceRunQueue.Append(folder, run, kind, DateTime.UtcNow, BuildInfo.Id, reason, null);
                return true;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                Debug.LogError("Device run " + run + ": the state file cannot be written, so " + kind + " is not recorded ("
                    + error.Message + ").");
                return false;
            }
        }

        IEnumerator StopAndQuit()
        {
            // BuildScreen rebuilds the panel if OpenGate destroyed it, and it sets label, which
            // the next line needs.
            BuildScreen();
            label.text = "This measurement stopped, so it doesn't count. We'll ask again later.\n\nThe game closes now, and it plays normally next time.";
            // Sends at most one leftover report, of any age, and waits for it before the pause and
            // the quit.
            yield return SendUnreported(0f, goAway: false);
            yield return new WaitForSecondsRealtime(StoppedSeconds);
            Application.Quit(0);
        }

        /// <summary>Collects the file the run wrote, writes the report, and sends it centrally.</summary>
        IEnumerator FinishRun(SiteBootstrap bootstrap, string resultPath)
        {
            while (stopReason != null) yield return null;
            // Reached only when the run has not stopped; a stopped run stays in the loop above
            // until StopAndQuit closes the game. Setting finished makes Update and OnQuitting
            // leave the run alone.
            finished = true;
            endBy = Time.realtimeSinceStartup + EndSeconds;
            // A last sample, so the summary covers the end of the run.
            Sample();
            // The file is complete only after the frame the bootstrap wrote it in.
            yield return new WaitForEndOfFrame();
            // The first matching reason is used: logged problems, then the missing file, then no
            // world, then a session error.
            string why;
            if (problems.Count > 0) why = string.Join("; ", problems);
            else if (!File.Exists(resultPath)) why = "The result file " + Path.GetFileName(resultPath) + " is missing.";
            else if (bootstrap == null || bootstrap.View?.World == null) why = "The run ended without a world.";
            else if (bootstrap.ConnectionError != null) why = "The world session stopped: " + bootstrap.ConnectionError;
            else why = null;
            var kind = why == null ? "counted" : "not-counted";

            string sourcePath = null;
            string destination = null;
            // The client may be null; Destination and the namespace then fall back to their
            // defaults.
            var client = bootstrap != null && bootstrap.Session != null ? bootstrap.Session.Client : null;
            try
            {
                var picture = FramePicture();
                // A missing file is read as empty, so its length in the summary is 0.
                var result = File.Exists(resultPath) ? File.ReadAllText(resultPath) : "";
                var info = UI.CaptureReports.Metadata(bootstrap, bootstrap != null ? bootstrap.Controller : null, bootstrap != null,
                    "screenshot");
                // The summary stores the full length before LogWith cuts it, so resultCut can tell
                // that a cut happened.
                info["deviceRun"] = Summary(kind, why, Path.GetFileName(resultPath), result.Length);
                var log = LogWith(Path.GetFileName(resultPath), result);
                UI.CaptureReports.Finish(info, false, null, log);
                destination = UI.CaptureReports.Destination(client?.BaseUrl);
                // Pack writes the package into the pending folder and reports, through dropped,
                // what it removed there.
                sourcePath = UI.CaptureReports.Pack(picture, ReportNote(kind, why), info, log, destination,
                    client?.WorldNamespace ?? "", DateTime.Now, UI.CaptureReports.PendingFolder, out var dropped);
                UI.CaptureReports.ReportDroppedPending(dropped);
                // The verdict is recorded only after the package exists.
                Record(kind, why);
                // Unlike Record, this Append is not inside an I/O catch. If it fails, the catch
                // below records another "not-counted" event.
                if (kind == "not-counted")
                    DeviceRunQueue.Append(folder, run, "reported", DateTime.UtcNow, null, null, null);
                Debug.Log("Device run " + run + ": " + kind + "." + (why == null ? "" : " " + why));
            }
            catch (Exception error)
            {
                Record("not-counted", "The report could not be written: " + error.Message);
                Debug.LogError("Device run " + run + ": the report could not be written (" + error.Message + ").");
            }

            // sourcePath is set only once Pack has returned, so a failure before that sends
            // nothing here.
            if (sourcePath != null)
            {
                yield return Send(destination, client, sourcePath);
            }
            // Afterwards, at most one leftover report is sent, whatever its age.
            yield return SendUnreported(0f, goAway: false);
        }

        static IEnumerator Send(string server, Net.AuthorityClient client, string package)
        {
            // The token cancels the send after 60 s; using disposes it when the coroutine ends.
            using var cancel = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(SendSeconds));
            var task = UI.CaptureReports.SendAsync(server, client, package, cancel.Token);
            while (!task.IsCompleted) yield return null;
            // Only a completed task whose result says Sent counts as delivered. Otherwise the
            // warning gives either the result's Problem or the exception's message.
            if (task.IsCompletedSuccessfully && task.Result.Sent)
                Debug.Log("Device run: report " + task.Result.Id + " sent to " + server + ".");
            else Debug.LogWarning("Device run: the report waits on this device ("
                + (task.IsCompletedSuccessfully ? task.Result.Problem : task.Exception?.GetBaseException().Message ?? "the send stopped") + ").");
        }

        /// <summary>Sends the reports a run left behind, after their own time has passed.</summary>
        IEnumerator SendUnreported(float afterSeconds, bool goAway)
        {
            DeviceRunQueue.Record pending = null;
            // Picks the first unreported record old enough. Example: with afterSeconds 15, a
            // record from 10 s ago is skipped, and one from 20 s ago is taken.
            foreach (var record in DeviceRunQueue.Unreported(folder))
            {
                if (afterSeconds > 0f && (DateTime.UtcNow - record.At).TotalSeconds < afterSeconds) continue;
                pending = record;
                break;
            }
            // Nothing old enough to send; a mid-run caller just goes on.
            if (pending == null)
            {
                if (!goAway) yield break;
                // No report left, but the screen still says what is going on; this
                // leaves after the time the state files need to reach the supervisor.
                yield return new WaitForSecondsRealtime(StoppedSeconds);
                Application.Quit(0);
                yield break;
            }

            Debug.Log("Device run " + pending.Run + ": sending " + pending.Event
                + " from " + (DateTime.UtcNow - pending.At).TotalSeconds.ToString("0") + " s ago.");
            // Only a launch without a run shows this screen; the notice and stopped screens are
            // left alone.
            if (goAway)
            {
                BuildScreen();
                label.text = "A report from an earlier measurement waits here, and it's being sent now so that nobody is left "
                    + "waiting for it to arrive.\n\nThe game closes when it has gone.";
            }
            // Each field falls back to an empty value when the record's data lacks it, so older or
            // partial records can still be sent.
            var summary = new JObject
            {
                ["deviceRun"] = new JObject
                {
                    ["run"] = pending.Run,
                    ["place"] = pending.Data.Value<string>("place") ?? "",
                    ["verdict"] = pending.Event,
                    ["reason"] = pending.Reason ?? "",
                    ["startedAt"] = pending.Data.Value<string>("startedAt") ?? "",
                    ["seconds"] = pending.Data.Value<double?>("seconds") ?? 0,
                    ["samples"] = pending.Data["samples"] ?? new JArray(),
                    ["problems"] = pending.Data["problems"] ?? new JArray(),
                },
            };
            // Marked under the report's own run, which is the outcome Unreported pairs it with.
            DeviceRunQueue.Append(folder, pending.Run, "reported", DateTime.UtcNow, null, null, null);
            // pending.Run is passed by reference, so ReportWaiting can change it.
            var pack = UI.CaptureReports.ReportWaiting(summary, ref pending.Run, null, null, null);
            // The send is awaited when the game is about to leave or when no age limit applies.
            // Otherwise it runs as its own coroutine, so the caller is not held for up to
            // SendSeconds.
            if (goAway || afterSeconds <= 0f) yield return Send(UI.CaptureReports.Destination(null), null, pack);
            else StartCoroutine(Send(UI.CaptureReports.Destination(null), null, pack));
        }

        /// <summary>A screenshot, or a plain picture where none can be taken.</summary>
        string FramePicture()
        {
            try
            {
                var path = UI.Captures.NewPath(UI.CaptureReports.FilesFolder, "Device run", ".jpg");
                // FinishRun waits for the end of the frame before this, because Unity captures a
                // complete frame only at that point.
                var texture = ScreenCapture.CaptureScreenshotAsTexture();
                // Saved as JPEG at quality 80.
                File.WriteAllBytes(path, texture.EncodeToJPG(80));
                // The texture is not managed by the garbage collector, so it is destroyed as soon
                // as it has been saved.
                Destroy(texture);
                return path;
            }
            catch (Exception error)
            {
                // A run still reports, with a picture that says nothing was seen.
                Debug.LogWarning("Device run " + run + ": no picture of the last frame (" + error.Message + "). The report has a plain one.");
                return PlainPicture();
            }
        }

        /// <summary>
        /// An 8×8 texture that is never drawn into, saved as PNG, so the report always has an image
        /// file.
        /// </summary>
        static string PlainPicture()
        {
            var path = UI.Captures.NewPath(UI.CaptureReports.FilesFolder, "Device run", ".png");
            var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            File.WriteAllBytes(path, texture.EncodeToPNG());
            Destroy(texture);
            return path;
        }

        void Sample()
        {
            // The next sample is scheduled first, so Update's check is moved forward even before
            // this sample is stored.
            nextSample = Time.realtimeSinceStartup + SampleSeconds;
            samples.Add(new JObject
            {
                ["seconds"] = Math.Round((DateTime.UtcNow - startedAt).TotalSeconds),
                ["thermal"] = ThermalState.Names[Mathf.Clamp(PowerBudget.ReportedThermal, 0, 3)],
                ["battery"] = Math.Round(SystemInfo.batteryLevel, 2),
                ["batteryState"] = SystemInfo.batteryStatus.ToString(),
            });
        }

        void OnLog(string condition, string stackTrace, LogType type)
        {
            // Only errors and exceptions with text are handled; warnings and plain logs are
            // ignored.
            if (type != LogType.Exception && type != LogType.Error || condition == null) return;
            // Each entry is cut to 300 characters.
            var line = condition.Length > 300 ? condition[..300] : condition;
            // An exception counts as fatal only when its stack trace passes through
            // PlayerBenchmark or Flythrough.
            var fatal = type == LogType.Exception && stackTrace != null
                && (stackTrace.Contains("PlayerBenchmark") || stackTrace.Contains("Flythrough"));
            // Only the first fatal line is kept, and Update stops the run with it.
            if (fatal && failure == null) failure = line;
            // The failure above is still caught after the list is full; only the problem list is
            // capped at ten.
            if (problems.Count >= ProblemsKept) return;
            // Anything the graphics routes report, and every exception the run throws.
            if (fatal || condition.StartsWith("Benchmark", StringComparison.Ordinal)
                || condition.StartsWith("Flythrough", StringComparison.Ordinal)
                || condition.StartsWith("Automation fail-fast", StringComparison.Ordinal))
                problems.Add(line);
        }

        /// <summary>
        /// Covers a quit in the middle of the run that did not come through Stop or FinishRun, so
        /// that it is still recorded.
        /// </summary>
        void OnQuitting()
        {
            if (run == null || !gateOpen || finished || stopReason != null) return;
            // Set first, so a second quit callback cannot record the run twice.
            finished = true;
            Record("not-counted", problems.Count > 0 ? string.Join("; ", problems)
                : "The game quit before the run ended.");
        }

        /// <summary>The part of the result file a report keeps, and an unmistakable mark where it was cut.</summary>
        static string LogWith(string resultFile, string result)
        {
            // The game's log comes first, then the result file between the two markers.
            var log = UI.CaptureReports.Log();
            // Example: a 2,000,000-character file keeps its first 1,500,000 characters.
            if (result.Length > ResultLimit) result = result[..ResultLimit];
            return log + "\n" + ResultStart + " " + resultFile + "\n" + result + "\n" + ResultEnd + "\n";
        }

        /// <summary>
        /// Example: run r7, place 2/3, start 1, not counted because of X, gives "Device run r7,
        /// place 2/3, start 1: does not count. X".
        /// </summary>
        string ReportNote(string kind, string why)
        {
            return UI.CaptureReports.Note("Device run " + run + ", place " + place + ", start " + start + ": "
                + (kind == "counted" ? "counts" : "does not count") + (why == null ? "." : ". " + why));
        }

        /// <summary>
        /// samples is the component's own array, put in as it is; problems is copied into a new
        /// array.
        /// </summary>
        JObject Summary(string kind, string why, string resultFile, int resultLength)
        {
            return new JObject
            {
                ["run"] = run,
                ["place"] = place,
                ["start"] = start,
                ["verdict"] = kind,
                ["reason"] = why,
                ["startedAt"] = startedAt.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["endedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["seconds"] = Math.Round((DateTime.UtcNow - startedAt).TotalSeconds),
                ["arguments"] = string.Join(" ", LaunchArguments.All.Skip(1)),
                ["samples"] = samples,
                ["problems"] = new JArray(problems),
                ["resultFile"] = resultFile,
                ["resultCharacters"] = resultLength,
                ["resultCut"] = resultLength > ResultLimit,
            };
        }

        /// <summary>
        /// The minutes come from the flag's raw text, or from ReportAfterSeconds (15) when there is
        /// no flag.
        /// </summary>
        string NoticeText(int seconds)
        {
            return (lastRunCounted ? "The last run counted. Thank you.\n\n" : "")
                + "Graphics measurement, run " + place.Replace("/", " of ") + " on this device.\n\n"
                + "It starts by itself in " + seconds + " s. It takes about "
                + (LaunchArguments.Value(MinutesFlag) ?? ReportAfterSeconds.ToString(CultureInfo.InvariantCulture))
                + " minutes, and the game closes when it ends.\n\n"
                + "Unplug the cable and leave the device alone. A new build or a touch stops the measurement, and a stopped run doesn't count.\n\n"
                + "Want to play instead? Tap the screen now. The game closes, and it plays normally next time.";
        }

        void BuildScreen()
        {
            // The panel and document are created once and reused for every later screen until
            // OpenGate destroys them.
            if (panel == null)
            {
                panel = ScriptableObject.CreateInstance<PanelSettings>();
                panel.themeStyleSheet = Resources.Load<ThemeStyleSheet>("UI/TorlavexTheme");
                panel.scaleMode = PanelScaleMode.ConstantPixelSize;
                panel.scale = UI.InterfaceLayout.Scale();
                // A higher sorting order draws above panels with lower values.
                panel.sortingOrder = 95f;
                panel.forceGammaRendering = true;
                UI.FixedCanvas.AdoptPanel(panel);
                document = gameObject.AddComponent<UIDocument>();
                document.panelSettings = panel;
            }
            var root = document.rootVisualElement;
            // Clearing first lets the same document switch from the notice to a stopped or sending
            // screen.
            root.Clear();
            root.style.unityFontDefinition = UI.UiFonts.Regular;
            var box = new VisualElement { name = "device-run-notice" };
            box.style.position = Position.Absolute;
            // Pinning all four edges makes the box fill the whole panel.
            box.style.top = box.style.right = box.style.bottom = box.style.left = 0;
            box.style.backgroundColor = new Color(0.05f, 0.09f, 0.07f, 1f);
            box.style.justifyContent = Justify.Center;
            box.style.paddingLeft = box.style.paddingRight = 32;
            // The label starts at the full count; callers set their own text afterwards.
            label = new Label(NoticeText(Mathf.CeilToInt(NoticeSeconds)));
            label.style.color = new Color(0.93f, 0.95f, 0.91f, 1f);
            // The font size reuses NoticeSeconds, so changing the notice time also changes the
            // text size.
            label.style.fontSize = NoticeSeconds;
            label.style.whiteSpace = WhiteSpace.Normal;
            box.Add(label);
            root.Add(box);
            UI.UiFonts.Apply(root);
        }
    }
}
