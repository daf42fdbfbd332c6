/*
 * Runs a timed benchmark driven by launch arguments: Attach puts the component on the bootstrap's
 * object, and the Start coroutine drives the whole run. Start optionally waits on the planetary
 * view, enters the site named by -loadBenchmarkTravel and may start TravelShots beside itself. The
 * two coroutines share the static shooting flag and the viewShooting field, so measuring waits for
 * their screenshots. After the world and camera controller arrive and a warm-up runs, Start either
 * records the load profile and an optional still stay, or times each fixed jump and zoom through
 * Gpu and Summary. The report is written to loadbench.json in the output folder and the
 * application quits.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.UI;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>Measures the load-in of a site, from a launch argument rather than a build step: the scene is opened
    /// and played like any other, with <c>-loadBenchmark</c> and the result folder. A run can first travel from the
    /// planetary view to a site. Each view is then jumped to in a single frame and the frames are timed until the near
    /// ground settles, and a few zooms sweep in and out step by step the way a player would. The numbers go to
    /// loadbench.json in that folder, and the run ends with the game quitting.</summary>
    [DefaultExecutionOrder(10000)]
    public sealed class LoadBenchmark : MonoBehaviour
    {
        // The views the jumps frame, each in a single frame.
        private static readonly (string name, float x, float z, float distance, float pitch, float yaw)[] Jumps =
        {
            ("overview", 0f, 0f, 1080f, 0.36f, -1.571f),
            ("forest-eye", -40f, 0f, 3f, 0.03f, -1.571f),
            ("forest-low", -13f, 3f, 26f, 0.30f, -2.4f),
            ("dry-land-low", 120f, -150f, 26f, 0.30f, 3.2f),
            ("dry-land-eye", 90f, -60f, 3f, 0.05f, 0.8f),
            ("step-40m", 130f, -60f, 26f, 0.30f, 0.8f),
            ("step-15m", 145f, -60f, 26f, 0.30f, 0.8f),
            ("mid", -60f, 40f, 260f, 0.42f, -2.2f),
            ("forest-close", -10f, 6f, 12f, 0.55f, -2f),
        };

        /// <summary>How long a <c>-loadBenchmarkTravel</c> run waits for its site to be playable on the planetary view.</summary>
        private const float TravelSiteSeconds = 20f;

        /// <summary>
        /// Reused buffer for FrameTimingManager.GetLatestTimings; Gpu asks for one timing and reads
        /// only index 0.
        /// </summary>
        private readonly FrameTiming[] timings = new FrameTiming[8];
        private SiteBootstrap bootstrap;

        /// <summary>The near ground's own word on whether the area the camera is on is already shaped. Resolved once:
        /// the near ground can be absent, and then the ground counts as settled.</summary>
        private System.Func<bool> nearSettled;

        /// <summary>Whether a run's own coroutine still owes it a screenshot. This is the class rather than the instance:
        /// a later run in the same session is a fresh object, and the one still unwinding from the last carries the same
        /// answer.</summary>
        private static bool shooting;
        /// <summary>
        /// True while TravelShots is waiting to take view screenshots or ViewShots is moving the
        /// camera; Start waits on it before the warm-up so those camera moves do not land inside
        /// the measurement.
        /// </summary>
        private bool viewShooting;

        /// <summary>
        /// The value of this same argument is the output folder Start writes into.
        /// </summary>
        public static bool Requested => LaunchArguments.Value("-loadBenchmark") != null;

        /// <summary>Whether the run travels from the planetary view to a site rather than opening on one directly.</summary>
        public static bool Travels => Requested && LaunchArguments.Value("-loadBenchmarkTravel") != null;

        /// <summary>
        /// Start reads bootstrap, and Unity calls Start only after AddComponent has returned, so
        /// this assignment is in place before the run begins.
        /// </summary>
        public static void Attach(SiteBootstrap bootstrap)
        {
            bootstrap.gameObject.AddComponent<LoadBenchmark>().bootstrap = bootstrap;
        }

        /// <summary>Screenshots the travel at an even pace until the site shows, then the chosen views on arrival,
        /// the site at the same pace while its detail is pending, the views again once it has landed, and optionally
        /// once more some seconds after the arrival.</summary>
        private IEnumerator TravelShots(string output, float every, GameDirector director, string site)
        {
            // Set first, so the jumps-off branch of Start knows to wait for this coroutine to
            // finish.
            shooting = true;
            // A non-empty list also makes the arrival, detail and later view shots below happen.
            var views = ReferenceViews.ParseViews(LaunchArguments.Value("-loadBenchmarkViewsAt"));
            viewShooting = views.Count > 0;
            // The byte counter caps the travel at 200 shots; the loop ends once the director is in
            // site mode with the cover gone. At one shot every 0.5 s the cap covers 100 s.
            for (byte n = 0; n < 200 && (director.Current != GameDirector.Mode.Site || director.Cover.Active); n++)
            {
                ScreenCapture.CaptureScreenshot(Path.Combine(output, $"travel-{n:00}.png"));
                yield return new WaitForSecondsRealtime(every);
            }

            // With views wanted, waits until the drive-in arrival exists or the travel has ended,
            // so the arrival shots show the site rather than the travel.
            while (viewShooting && director.Traveling && director.Arrival == null)
                yield return null;
            yield return ViewShots(output, "arrival", views);

            // The base for -loadBenchmarkLaterSeconds.
            var arrived = Time.realtimeSinceStartup;
            var pending = false;
            // At most 100 shots while the site's detail is still pending; pending records whether
            // any were taken.
            for (byte n = 0; n < 100 && Packs.PackTravel.DetailPending(site); n++)
            {
                pending = true;
                ScreenCapture.CaptureScreenshot(Path.Combine(output, $"site-{n:00}.png"));
                yield return new WaitForSecondsRealtime(every);
            }
            // Only when detail was pending: one more shot 3 s later, then a frame so the capture
            // is written before the view shots move the camera.
            if (pending)
            {
                yield return new WaitForSecondsRealtime(3);
                ScreenCapture.CaptureScreenshot(Path.Combine(output, "site-detail.png"));
                yield return null;
            }
            yield return ViewShots(output, "detail", views);

            // The same views once the streaming has had its time. "-loadBenchmarkLaterSeconds" is counted from the
            // arrival.
            if (views.Count > 0 && float.TryParse(LaunchArguments.Value("-loadBenchmarkLaterSeconds"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var later) && later > 0)
            {
                // With later = 30 and an arrival at 50 s since startup, this waits until 80 s.
                while (Time.realtimeSinceStartup < arrived + later)
                    yield return null;
                yield return ViewShots(output, "later", views);
            }

            // Cleared only after the last shot, so Start's waits on them cover every capture above.
            shooting = viewShooting = false;
        }

        /// <summary>Screenshots at the chosen viewpoints, and puts the camera back afterwards.</summary>
        private IEnumerator ViewShots(string output, string when, List<(string name, float x, float z, float distance, float pitch, float yaw)> views)
        {
            // With no views this returns without touching viewShooting.
            if (views.Count == 0)
                yield break;
            viewShooting = true;

            // Waits up to 30 s for the camera controller; without one no shots are taken.
            var deadline = Time.realtimeSinceStartup + 30;
            while (bootstrap.CameraController == null && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (bootstrap.CameraController is { } controller)
            {
                // The framing before the shots, put back once they are done so the run continues
                // from where the camera was.
                var (target, distance, pitch, yaw) = (controller.Target, controller.Distance, controller.Pitch, controller.Yaw);
                foreach (var view in views)
                {
                    Frame(controller, view.x, view.z, view.distance, view.pitch, view.yaw);
                    // 1.5 s for the ground and plants around each view to stream in before the
                    // capture.
                    yield return new WaitForSecondsRealtime(1.5f);
                    ScreenCapture.CaptureScreenshot(Path.Combine(output, $"site-{view.name}-{when}.png"));
                    yield return null;
                }
                controller.Frame(target, distance, pitch, yaw);
            }
        }

        private IEnumerator Start()
        {
            // The folder the -loadBenchmark argument names; CreateDirectory leaves an existing
            // folder as it is.
            var output = LaunchArguments.Value("-loadBenchmark");
            Directory.CreateDirectory(output);
            // Keeps frames running when the window loses focus, so the timings continue through an
            // unattended run.
            Application.runInBackground = true;

            // The seconds from the launch to this component's first frame.
            var firstFrame = Time.realtimeSinceStartup;

            // Whether the near ground has shaped the area under the camera. It is read by name, since the type can be
            // absent; without it the ground counts as settled.
            System.Reflection.PropertyInfo settledProperty =
                typeof(SiteBootstrap).Assembly.GetType("Torlavex.World.NearGround")?.GetProperty("Settled");
            // The property is read with a null target, so it is taken as static; the lookup is
            // done once and the delegate is reused for every check.
            nearSettled = settledProperty != null ? (() => (bool)settledProperty.GetValue(null)) : (() => true);

            // Only a warning: the run goes on in batch mode too.
            if (Application.isBatchMode)
                Debug.LogWarning("Load benchmark: batch mode presents no frames; run it in a window (gb.sh load-bench).");

            // The travel to the site, where one is asked for. -loadBenchmarkGlobeSeconds spends a while on the
            // planetary view first.
            double? travelSeconds = null;
            // Travel needs both the site argument and a director; otherwise travelSeconds stays
            // null and the report records null for it.
            if (LaunchArguments.Value("-loadBenchmarkTravel") is { } travelSite
                && bootstrap.Director is { } director)
            {
                // A missing, unparsable or non-positive value skips the wait.
                if (float.TryParse(LaunchArguments.Value("-loadBenchmarkGlobeSeconds"),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var globeSeconds) && globeSeconds > 0)
                {
                    Debug.Log($"Load benchmark: {globeSeconds:0} s on the planetary view before the travel.");
                    yield return new WaitForSecondsRealtime(globeSeconds);
                }

                // Waits up to TravelSiteSeconds for the site to become playable, then calls Enter
                // whether it did or not.
                var shownBy = Time.realtimeSinceStartup + TravelSiteSeconds;
                while (!director.IsPlayable(travelSite) && Time.realtimeSinceStartup < shownBy)
                    yield return null;
                // The travel time is counted from just before Enter.
                var travelStart = Time.realtimeSinceStartup;
                director.Enter(travelSite);
                // When Enter did not start a travel, the reason is logged, Require is called for
                // its own handling, and the run ends without a report or a quit.
                if (!director.Traveling)
                {
                    Debug.LogError($"Load benchmark: the travel to {travelSite} did not start"
                        + (director.IsPlayable(travelSite) ? "."
                            : $": it is not on the planetary view after {TravelSiteSeconds:0} s (a site that only a tutorial plays on needs the tutorial on for this player)."));
                    AutomationSiteCheck.Require(bootstrap, "the load benchmark");
                    yield break;
                }
                // "-loadBenchmarkShots": a screenshot every this many seconds through the travel, into the folder.
                if (float.TryParse(LaunchArguments.Value("-loadBenchmarkShots"),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var shotEvery) && shotEvery > 0)
                    StartCoroutine(TravelShots(output, shotEvery, director, travelSite));
                // Up to 600 s: the travel counts as done in site mode, with no arrival still owed
                // by a running travel and no cover. On a timeout the elapsed time is recorded all
                // the same.
                var travelDeadline = Time.realtimeSinceStartup + 600;
                while ((director.Current != GameDirector.Mode.Site
                            || (director.Traveling && director.Arrival == null) || director.Cover.Active)
                       && Time.realtimeSinceStartup < travelDeadline)
                    yield return null;
                travelSeconds = Time.realtimeSinceStartup - travelStart;
                StartupTimeline.Mark($"load benchmark: travel to {travelSite} done in {travelSeconds:0.00} s{(director.Arrival != null ? "; its drive-in arrival runs on" : "")}");
            }

            // Up to 60 s for both the world and the camera controller; after that the run goes on
            // with whatever arrived.
            var deadline = Time.realtimeSinceStartup + 60;
            while ((bootstrap.View?.World == null || bootstrap.CameraController == null)
                   && Time.realtimeSinceStartup < deadline)
                yield return null;
            // Seconds since startup, like firstFrame and readyAt, not since the travel.
            var worldAt = Time.realtimeSinceStartup;
            if (bootstrap.View?.World == null)
                Debug.LogError("Load benchmark: no world arrived from the authority within 60 s; measuring without one.");
            // When the site check fails the run ends here, writing nothing.
            if (!AutomationSiteCheck.Require(bootstrap, "the load benchmark"))
                yield break;
            // The views the travel screenshots are taken first.
            while (viewShooting)
                yield return null;

            // A full warm-up tour only with a world and when SiteWarmup has not already run;
            // otherwise "quick", with warmupSeconds near zero.
            var warmupStart = Time.realtimeSinceStartup;
            var fullWarmup = bootstrap.View?.World != null && !SiteWarmup.Done(bootstrap);
            if (fullWarmup)
                yield return SiteWarmup.Tour(bootstrap);
            var warmupSeconds = Time.realtimeSinceStartup - warmupStart;

            StartupTimeline.Interactive("load benchmark ready");
            var readyAt = Time.realtimeSinceStartup;
            // Three seconds on the ready site before anything is measured.
            yield return new WaitForSecondsRealtime(3);

            // Times are rounded to two decimals; Skip(1) leaves the first entry of
            // LaunchArguments.All out of the recorded arguments.
            var report = new JObject
            {
                ["build"] = BuildInfo.Id,
                ["device"] = SystemInfo.graphicsDeviceName,
                ["screen"] = $"{Screen.width}x{Screen.height}",
                ["canvas"] = FixedCanvas.Active ? $"{FixedCanvas.Width}x{FixedCanvas.Height}, world {FixedCanvas.RenderSize.x}x{FixedCanvas.RenderSize.y}" : "native",
                ["vSyncCount"] = QualitySettings.vSyncCount,
                ["plants"] = bootstrap.View?.VisiblePlantIds.Count ?? 0,
                ["arguments"] = string.Join(" ", LaunchArguments.All.Skip(1)),
                ["firstFrameSeconds"] = System.Math.Round(firstFrame, 2),
                ["worldSeconds"] = System.Math.Round(worldAt, 2),
                ["warmup"] = fullWarmup ? "full" : "quick",
                ["warmupSeconds"] = System.Math.Round(warmupSeconds, 2),
                ["nearGround"] = settledProperty != null,
                ["travelSeconds"] = travelSeconds is { } travel ? System.Math.Round(travel, 2) : null,
                ["interactiveSeconds"] = System.Math.Round(readyAt, 2),
            };

            // Only the exact value "off" takes this branch; any other value, or none, runs the
            // jumps and zooms.
            if (LaunchArguments.Value("-loadBenchmarkJumps") == "off")
            {
                // Without the jumps, the run waits for the travel's load profile and screenshots, measures a stay if
                // asked, writes the result and ends.
                if (!AutomationSiteCheck.Require(bootstrap, "the load benchmark"))
                    yield break;
                // The load profile and travel shots exist only after a travel.
                if (travelSeconds != null)
                {
                    // 190 s for LoadProfile.Last to appear; the screenshots get a further 10 s
                    // past that.
                    var travelDeadline = Time.realtimeSinceStartup + 180 + 10;
                    while (LoadProfile.Last == null && Time.realtimeSinceStartup < travelDeadline)
                        yield return null;
                    // Left out of the report when no profile arrived in time.
                    if (LoadProfile.Last != null)
                        report["loadProfile"] = LoadProfile.Last;
                    while (shooting && Time.realtimeSinceStartup < travelDeadline + 10)
                        yield return null;
                }
                // The frame stability on the site as it stands: a still stay apart from any jump or zoom.
                if (float.TryParse(LaunchArguments.Value("-loadBenchmarkStay"),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var staySeconds) && staySeconds > 0)
                    yield return Stay(report, staySeconds);
                var path = Path.Combine(output, "loadbench.json");
                File.WriteAllText(path, report.ToString());
                Debug.Log($"Load benchmark: wrote {path}.\n{report}");
                Application.Quit(0);
                yield break;
            }

            // A stay is measured only without the jumps.
            if (LaunchArguments.Value("-loadBenchmarkStay") != null)
                Debug.LogWarning("Load benchmark: -loadBenchmarkStay works only with -loadBenchmarkJumps off. This run makes the jumps and zooms and does not stay.");

            var controller = bootstrap.CameraController;

            // Each view framed in a single frame, with the frames timed until the near ground settles.
            var jumps = new JArray();
            // Each jump frames its view in a single frame and is timed on its own.
            foreach (var view in Jumps)
            {
                // Thirty idle frames before each jump, so one jump does not pay for the previous
                // one's loading.
                for (var frame = 0; frame < 30; frame++)
                    yield return null;

                var frames = new List<double>();
                var gpu = new List<double>();
                Frame(controller, view.x, view.z, view.distance, view.pitch, view.yaw);
                var started = Time.realtimeSinceStartupAsDouble;
                double? settled = null;
                // Each frame is counted from the one before, so a stall inside a frame is attributed to that frame
                // and not to the interval between the bookkeeping at its start and end.
                yield return null;
                // Runs at most 10 s and stops once the ground has settled and 2 s have passed.
                // Settled at 0.4 s, sampling goes on to 2 s; settled at 3 s, it stops in that
                // frame; never settled, it runs the full 10 s.
                while (Time.realtimeSinceStartupAsDouble - started < 10)
                {
                    // The previous frame's unscaled length in milliseconds.
                    frames.Add(Time.unscaledDeltaTime * 1000);
                    Gpu(gpu);
                    if (settled == null && nearSettled())
                        settled = Time.realtimeSinceStartupAsDouble - started;
                    // At least two seconds from the jump, so the frames after the ground settled are still counted.
                    if (settled != null && Time.realtimeSinceStartupAsDouble - started > 2)
                        break;
                    yield return null;
                }
                // frameMs, framesOver20ms and gpuMs all come from this one jump's samples.
                var entry = Summary(frames, "frameMs");
                entry["name"] = view.name;
                // Null when the ground did not settle within the 10 s.
                entry["nearGroundSettledMs"] = settled is { } dwell ? System.Math.Round(dwell * 1000, 0) : null;
                entry["framesOver20ms"] = frames.Count(frame => frame > 20);
                entry["gpuMs"] = Summary(gpu, null);
                jumps.Add(entry);
                settled = null;
            }
            report["jumps"] = jumps;

            // Zooms in and out over two spots, framed step by step the way a player would sweep, timed while sweeping
            // and then until the near ground settles.
            var zooms = new JArray();
            // Each tuple is name, x, z, start distance, end distance and sweep seconds.
            foreach (var (name, x, z, from, to, seconds) in new[]
            {
                // From 400 m down to 4 m and back, over the forest and over the dry land.
                ("zoom-in-forest", -30f, 2f, 400f, 4f, 2.5f),
                ("zoom-out-forest", -30f, 2f, 4f, 400f, 2.5f),
                ("zoom-in-dry-land", 110f, -120f, 400f, 4f, 2.5f),
                ("zoom-out-dry-land", 110f, -120f, 4f, 400f, 2.5f),
            })
            {
                // Starts at the start distance with the pitch PitchFor gives it and a fixed yaw of
                // -2.2.
                Frame(controller, x, z, from, PitchFor(from), -2.2f);
                for (var frame = 0; frame < 60; frame++)
                    yield return null; // between two zooms, so one is not paying for the other's settling

                // In this loop the list named gpu gathers frame lengths and the one named frames
                // gathers GPU times; the summaries below use them in those roles.
                var gpu = new List<double>();
                var frames = new List<double>();
                var started = Time.realtimeSinceStartupAsDouble;
                yield return null;
                while (true)
                {
                    // The sweep's progress: 1.25 s into a 2.5 s sweep gives 0.5.
                    var step = (float)((Time.realtimeSinceStartupAsDouble - started) / seconds);
                    gpu.Add(Time.unscaledDeltaTime * 1000);
                    Gpu(frames);
                    // The frame that reaches 1 is still sampled before the loop ends.
                    if (step >= 1)
                        break;
                    // Interpolates the logarithm, so each factor of distance takes equal time: at
                    // step 0.5 between 400 and 4 this gives exp((ln 400 + ln 4) / 2) = 40 m.
                    var distance = Mathf.Exp(Mathf.Lerp(Mathf.Log(from), Mathf.Log(to), step));
                    Frame(controller, x, z, distance, PitchFor(distance), -2.2f);
                    yield return null;
                }
                // Lands exactly on the end distance, which the last step does not reach.
                Frame(controller, x, z, to, PitchFor(to), -2.2f);
                var ended = Time.realtimeSinceStartupAsDouble;
                double? settled = null;
                // Only waits up to 10 s for the ground to settle; no frames are sampled here.
                while (Time.realtimeSinceStartupAsDouble - ended < 10)
                {
                    if (nearSettled())
                    {
                        settled = Time.realtimeSinceStartupAsDouble - ended;
                        break;
                    }
                    yield return null;
                }
                var entry = Summary(gpu, "frameMs");
                entry["name"] = name;
                entry["framesOver20ms"] = gpu.Count(frame => frame > 20);
                entry["gpuMs"] = Summary(frames, null);
                entry["nearGroundSettledAfterMs"] = settled is { } dwell ? System.Math.Round(dwell * 1000, 0) : null;
                zooms.Add(entry);
                settled = null;
            }
            report["zooms"] = zooms;
            // Checked again before writing; on failure there is no file and no quit.
            if (!AutomationSiteCheck.Require(bootstrap, "the load benchmark"))
                yield break;

            var file = Path.Combine(output, "loadbench.json");
            File.WriteAllText(file, report.ToString());
            Debug.Log($"Load benchmark: wrote {file}.\n{report}");
            Application.Quit(0);
        }

        /// <summary>The frame stability of a still stay over a number of seconds, on the first chosen view or else on the
        /// view the travel or the first load left the camera on.</summary>
        private IEnumerator Stay(JObject report, float seconds)
        {
            // Parsed again from the same argument; only the first view is used.
            var views = ReferenceViews.ParseViews(LaunchArguments.Value("-loadBenchmarkViewsAt"));
            var at = "the arrival view";
            // Without views or a controller, the camera stays where the travel or the first load
            // left it.
            if (views.Count > 0 && bootstrap.CameraController is { } camera)
            {
                Frame(camera, views[0].x, views[0].z, views[0].distance, views[0].pitch, views[0].yaw);
                at = views[0].name;
            }
            var frames = new List<double>();
            var gpu = new List<double>();
            var started = Time.realtimeSinceStartupAsDouble;
            yield return null;
            // Samples every frame for the given seconds, with no settle condition.
            while (Time.realtimeSinceStartupAsDouble - started < seconds)
            {
                frames.Add(Time.unscaledDeltaTime * 1000);
                Gpu(gpu);
                yield return null;
            }
            var summary = Summary(frames, "frameMs");
            summary["view"] = at;
            summary["seconds"] = seconds;
            summary["gpuMs"] = Summary(gpu, null);
            report["stay"] = summary;
            Debug.Log($"Load benchmark: stayed {seconds:0} s at {at}: {summary}");
        }

        /// <summary>The pitch a given framing distance is seen from: a flat view from far off, a steep one close
        /// to.</summary>
        private static float PitchFor(float distance)
            => Mathf.Lerp(0.05f, 0.45f,
                Mathf.InverseLerp(Mathf.Log(3), Mathf.Log(400), Mathf.Log(Mathf.Max(distance, 3))));

        /// <summary>
        /// The target sits on the ground height at x, z, converted from site coordinates into Unity
        /// space.
        /// </summary>
        private void Frame(SiteCameraController controller, float x, float z, float distance, float pitch, float yaw)
        {
            var point = World.SiteFrame.ToUnity(x, bootstrap.GroundY(x, z), z);
            controller.Frame(point, distance, pitch, yaw);
        }

        /// <summary>
        /// Reads the newest timing right after capturing; a frame without a timing or with zero GPU
        /// time adds nothing, so this list can be shorter than the frame list.
        /// </summary>
        private void Gpu(List<double> gpu)
        {
            FrameTimingManager.CaptureFrameTimings();
            if (FrameTimingManager.GetLatestTimings(1, timings) > 0
                && timings[0].gpuFrameTime > 0)
                gpu.Add(timings[0].gpuFrameTime);
        }

        /// <summary>
        /// An empty list gives only frames = 0. Percentiles take the floored index: for 10 values
        /// p50 is sorted[4] and p95 is sorted[8]; the Min keeps the index inside the list.
        /// </summary>
        private static JObject Summary(List<double> values, string? label)
        {
            var summary = new JObject { ["frames"] = values.Count };
            if (values.Count == 0)
                return summary;

            var sorted = values.OrderBy(v => v).ToList();
            double At(double q) => sorted[System.Math.Min(sorted.Count - 1, (int)System.Math.Floor(q * (sorted.Count - 1)))];
            summary["p50"] = System.Math.Round(At(0.5), 2);
            summary["p95"] = System.Math.Round(At(0.95), 2);
            summary["max"] = System.Math.Round(sorted[^1], 2);
            summary["mean"] = System.Math.Round(sorted.Average(), 2);
            if (label != null)
                summary["unit"] = label;
            return summary;
        }
    }
}
