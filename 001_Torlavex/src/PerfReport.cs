/*
 * Turns a finished frame window into a JSON performance envelope and posts it to the server
 * through the session's authority client, with a separate, smaller envelope for vegetation health
 * snapshots. Report and ReportVegetation each build their envelope, always log it, then hand it to
 * Send, which drops it unless every send guard passes. SendAsync allows only one request in flight
 * at a time. On success it applies the reply as the server's feature record and clears the
 * backoff; on refusal it stops asking that base URL; on any other failure it pushes the next
 * attempt out on a doubling wait. Build keeps state between calls for the progression answer and
 * takes PowerBudget's per-report tallies, so each closed window should be built exactly once.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex
{
    /// <summary>
    /// Anonymous frame-rate summaries for the server's `perf` table.
    /// Each report brackets frame times together with the environment they happened in: quality tier, view, site,
    /// thermal step. That is the comparison the phone check stopped existing without — the last
    /// baseline was June 16 on a different ladder — so every install becomes a measurement.
    ///
    /// What it never carries: account ids, identities, coordinates as authored. `site` matches the
    /// client's `?Site=` vocabulary — a release channel or something already on the public roadmap
    /// page — never a place anyone built from. `proof/prove-status.mjs` enforces the vocabulary: any
    /// new key or a longer `site` fails the proof, so a quiet field cannot start carrying a place.
    ///
    /// Sends go to `dev/perf`, which the route table lists as open: this runs before anyone signs in,
    /// and a report without an account is the whole point — it is how the pre-login phone check puts
    /// session-sized numbers in the table. Off, uncounted and unenforced, `-perfReport off`, and from
    /// builds that advertise no server features; the anonymous `features` GET rides every
    /// session-sized report instead, whatever carried it, so `featuresOff` reads the same for both
    /// pre- and post-login envelopes — and is missing on the leg whose answer never came, so
    /// `proof/capture-ledger.mjs` can tell a switch that never answered from one that answered off.
    /// A report is confirmatory, so a failed send waits on a doubling backoff; the roughly-per-minute
    /// interval already bounds what a broken endpoint looks like.
    /// </summary>
    public static class PerfReport
    {
        /// <summary>
        /// The retry curve: waits double from the first value and stop at the last. The two survive
        /// for `proof/prove-status.mjs` to read — it re-simulates the clock rather than trusting this
        /// file, so changing a number here breaks the proof rather than quietly changing the policy.
        /// </summary>
        private const double FirstRetrySeconds = 120;
        /// <summary>
        /// Cap on the backoff wait: the doubling would reach 960 s on the fourth failure, but the
        /// wait stops at this value.
        /// </summary>
        private const double LongestRetrySeconds = 900;
        /// <summary>
        /// Upper bound on a single send attempt before its cancellation token fires.
        /// </summary>
        private const double RequestSeconds = 20;
        /// <summary>
        /// Relative route the envelope is posted to on the client's server.
        /// </summary>
        public const string Route = "dev/perf";
        /// <summary>
        /// Send periodically, not at the end of everything. A report that waits for `OnQuit` reaches
        /// the table whenever the player gets around to quitting — which, for a game that idles in the
        /// background and never really exits, may be never — so the exact runs worth having (a wedge,
        /// a kill, an update prompt) are the exact runs that would come out `missing` in
        /// `proof/release-gate.mjs`'s device classification. Contextual, never as the game is quitting.
        /// </summary>
        public static readonly float IntervalSeconds;
        /// <summary>
        /// Off on `-perfReport off` and nowhere else: there is no off-switch a player reaches, because
        /// the report is meant to come from each phone once.
        /// </summary>
        public static readonly bool Sends;
        /// <summary>
        /// What the view is and, after “site”, optionally which world build it is: “site,WORLD-ID”, or
        /// the default objects view. “site” in both shapes is the only thing that opens the one
        /// feature this table lets the report speak of — progression.
        /// Supplied once by the shell; the reporter alone knows when a frame window closes, and the
        /// pair is sampled when the window does, not when the report does.
        /// </summary>
        public static Func<(string view, string world)> Where;
        /// <summary>
        /// Whether the view - training or play - held the building door closed when the window
        /// closed, sampled at close like `Where`. Only the progression feature reads it back: a
        /// View closes its own gate while it shows and reopens it when it hides, so a report built
        /// after that close would always read `training`. `null` until the shell supplies it.
        /// </summary>
        public static Func<bool?> ShownWorldTraining;
        /// <summary>
        /// The world the last "progression" off-switch was reported under, so each switch — or each
        /// new site it is switched off at — answers exactly once. `featuresOff` is attached to every
        /// report built for the lifetime of the switch, but a report with no world held no evidence
        /// and must not stand in for one (a view's OnHide can land after a frameless transition).
        /// </summary>
        private static string progressionOffAt;
        /// <summary>
        /// Stays null until Use hands over a client, and Send does nothing while it is null.
        /// </summary>
        private static AuthorityClient client;
        public static AuthorityClient Client => client;

        /// <summary>Reports accepted by the server so far in this session.</summary>
        public static int Sent { get; private set; }

        /// <summary>
        /// Why the reporter has nothing to show, for whoever owns the holding surface. This file no
        /// longer draws anything, so the caller must read `LastProblem` for itself.
        /// </summary>
        public static string LastProblem { get; private set; }

        /// <summary>A finished window: what the reporter accumulated since the last report.</summary>
        public struct Window
        {
            /// <summary>
            /// Window length, which Build uses as the divisor for fps; a zero length reports fps 0
            /// rather than dividing by zero.
            /// </summary>
            public double Seconds;
            /// <summary>The seconds the app had focus, where the platform reports focus changes.</summary>
            public double FocusedSeconds;
            /// <summary>This process's share of one logical CPU's worth of work, whole percent. NaN
            /// where the platform does not say.</summary>
            public double AppCpuPercent;
            /// <summary>
            /// Frame count plus the median and 95th-percentile frame times in ms, each rounded to
            /// one decimal in the report.
            /// </summary>
            public int Frames;
            public float MedianMs, P95Ms;
            /// <summary>CPU work per frame and total frame time, means in ms — "mainMs" and "mainFrameMs".</summary>
            public double WorkMs, MainMs, PresentWaitMs, RenderMs, GpuMs, GpuWorkMs;
            /// <summary>
            /// The bound share is reported only when GpuWorkMs is positive and the share is not
            /// negative.
            /// </summary>
            public double GpuBoundShare, GpuBackgroundMs;
            /// <summary>
            /// May be null, and is also skipped when it counted no frames, so the refresh keys are
            /// omitted rather than sent as zeros.
            /// </summary>
            public RefreshCounts Refreshes;
        }

        /// <summary>
        /// Hand over the session's authority client — reinstalled on sign-in, so the same one is used
        /// for `auth/me`. A null client leaves the one already held in place.
        /// </summary>
        public static void Use(AuthorityClient connected)
        {
            // A later non-null client replaces the earlier one, and SendAsync's captured target
            // keeps an in-flight request on the old client.
            if (connected != null) client = connected;
        }

        /// <summary>Build the `perf` envelope described in `docs/server/routes.json`.</summary>
        public static JObject Build(Window window)
        {
            // Without a Where provider the view reads "unknown" and there is no site, so the site
            // key and the progression answer cannot apply.
            var (view, site) = (Where != null) ? Where() : ("unknown", null);
            // fps is frames over seconds: 1800 frames over 60.0 s gives 30.0. The thermal index is
            // clamped to 0..3, so any out-of-range level lands on the first or last name.
            var report = new JObject
            {
                ["sentAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["seconds"] = Round(window.Seconds, 1),
                ["focusedSeconds"] = Round(window.FocusedSeconds, 1),
                ["frames"] = window.Frames,
                ["fps"] = Round(window.Seconds > 0 ? window.Frames / window.Seconds : 0, 1),
                ["fpsCap"] = Application.targetFrameRate,
                ["frameP50Ms"] = Round(window.MedianMs, 1),
                ["frameP95Ms"] = Round(window.P95Ms, 1),
                ["tier"] = QualityTier.Lite ? "mobile-lite" : (QualityTier.Mobile ? "mobile" : "desktop"),
                ["view"] = view,
                ["reason"] = PowerBudget.Active ? PowerBudget.Why.ToString().ToLowerInvariant() : "off",
                ["thermal"] = ThermalState.Names[Mathf.Clamp(PowerBudget.ReportedThermal, 0, 3)],
                ["thermalStep"] = PowerBudget.Step,
                ["foreground"] = Application.isFocused,
                ["device"] = SystemInfo.deviceModel,
                ["os"] = SystemInfo.operatingSystem,
                ["gpu"] = SystemInfo.graphicsDeviceName,
                ["build"] = BuildInfo.Id,
                // Which table this report belongs to: the store listings and the update prompts
                // point at different deployments, so stamping the channel is what lets
                // proof/release-gate.mjs answer from the right one instead of stopping.
                ["channel"] = ReleaseChannel.HeaderValue
            };
            // Never zero as a placeholder: zero reads "no statement" everywhere, and a
            // pre-statement build sends nothing here at all — the server counts both as missing.
            void Ms(string key, double value)
            {
                // NaN, zero and negative values are left out entirely; positive ones keep two
                // decimals, so 3.456 becomes 3.46.
                if (!double.IsNaN(value) && value > 0) report[key] = Round(value, 2);
            }
            // The server's switches that were off when this window closed, from a
            // session-sized report that carried them — so every number in the row was
            // taken with the switch off. Omitted when none of this session's reports
            // answered with the switches at all.
            if (ServerFeatures.Answered) report["featuresOff"] = FeaturesOff();
            // Progression refuses itself on the site two-tile view (a training view,
            // never a world) — after the
            // player has actually been shown that view, because a lesson brought up on
            // it owns it on load and no report would ever account for those frames if
            // the switch were attached to being on it. Reported under the `site` view
            // only — the one view the switch can ever be off on. "Was shown" is the
            // brought-up signal precisely because it is the training one: a View
            // closes its gate while it shows and opens it when it hides, so the
            // gate is the check for having been elsewhere and cannot also answer this.
            var ofOutsideTutorial = ProgressionOffOutsideTutorial(view, ProgressionState.Current,
                ShownWorldTraining != null ? ShownWorldTraining() : null);
            // One answer per switch, not per window: this function runs once per
            // closed window and per discard while the site shows for the whole life
            // of seeing, so attaching unconditionally repeated the answer to every
            // remaining flush of the session.
            var off = ofOutsideTutorial ? (site ?? "") : null;
            // Progression is added only when the previous Build call did not already qualify under
            // the same site. Later qualifying windows at that site leave it out, and a missing site
            // compares as an empty name.
            if (off != null && off != progressionOffAt)
            {
                // featuresOff is absent when no report has answered with the switches yet, so an
                // array is created just for the progression name.
                var names = report["featuresOff"] as JArray;
                if (names == null) report["featuresOff"] = names = new JArray();
                // Skipped when the server's own switches already listed progression as off, so the
                // name never appears twice.
                if (!names.Any(id => (string)id == "progression")) names.Add("progression");
            }
            // Stored on every call, qualifying or not, so a window that does not qualify breaks
            // the run and the next qualifying one starts over.
            progressionOffAt = off;
            // The world build the window was played in, sent when the shell has one to send,
            // matching the client's `?Site=` vocabulary — a release channel, a mark pixel run, or a
            // roadmap-page place name, never a place anyone built from — so the server check
            // (`prove-status.mjs`) can read an unbounded per-row key as long as every row keeps that vocabulary.
            if (site != null) report["site"] = site;
            // All six timings go through Ms, so each key appears only when the measurement was
            // positive.
            Ms("cpuMainMs", window.WorkMs);
            Ms("cpuMainFrameMs", window.MainMs);
            Ms("presentWaitMs", window.PresentWaitMs);
            Ms("cpuRenderMs", window.RenderMs);
            Ms("gpuMs", window.GpuMs);
            Ms("gpuWorkMs", window.GpuWorkMs);
            if (window.GpuWorkMs > 0 && window.GpuBoundShare >= 0)
                report["gpuBoundShare"] = Round(window.GpuBoundShare, 2);
            Ms("gpuBackgroundMs", window.GpuBackgroundMs);
            // A NaN or negative percentage is omitted; otherwise it is rounded to a whole percent.
            if (!double.IsNaN(window.AppCpuPercent) && window.AppCpuPercent >= 0)
                report["cpuAppPct"] = Round(window.AppCpuPercent, 0);
            // A refresh histogram only where measurement said something: unmeasured is absent,
            // never zero, the same honesty cpuAppPct and featuresOff already keep.
            var refreshes = window.Refreshes;
            if (refreshes != null && refreshes.Frames > 0)
            {
                // Hz is optional inside the block, but vSyncCount, the histogram and
                // cadenceChanges are always written once any frame was counted.
                if (refreshes.Hz > 0) report["refreshHz"] = Round(refreshes.Hz, 2);
                report["vSyncCount"] = refreshes.VSyncCount;
                var histogram = new JObject();
                // Buckets cover one through eight refreshes per frame; empty buckets are skipped,
                // so the histogram can be an empty object.
                for (var n = 1; n <= 8; n++)
                    if (refreshes[n] > 0) histogram[n.ToString(CultureInfo.InvariantCulture)] = refreshes[n];
                report["framesByRefreshes"] = histogram;
                report["cadenceChanges"] = refreshes.CadenceChanges;
            }
            // Read on every Build, whether or not the report is then sent; keys use invariant
            // culture so the device locale cannot change their spelling.
            var seconds = PowerBudget.TakeReportSeconds();
            if (seconds.Count > 0)
            {
                var byFps = new JObject();
                foreach (var (fps, secs) in seconds)
                    byFps[fps.ToString(CultureInfo.InvariantCulture)] = Round(secs, 1);
                report["fpsSeconds"] = byFps;
            }
            var animated = PowerBudget.TakeReportAnimated();
            if (animated.Count > 0)
            {
                var byAnimator = new JObject();
                // Animator keys are used as they come, with seconds rounded to one decimal.
                foreach (var (fps, secs) in animated) byAnimator[fps] = Round(secs, 1);
                report["animatedBy"] = byAnimator;
            }
            // Present only when the active pipeline asset is URP's; any other pipeline leaves
            // renderScale out.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
                report["renderScale"] = Round(urp.renderScale, 3);
            // Unity answers -1 where there is no battery (desktop, editor). Both keys
            // miss together or not at all.
            if (SystemInfo.batteryLevel >= 0)
            {
                report["battery"] = Round(SystemInfo.batteryLevel, 2);
                report["batteryState"] = SystemInfo.batteryStatus.ToString().ToLowerInvariant();
            }
            if (PerfLog.ProcessMemoryBytes > 0)
                report["memoryMb"] = Math.Round(PerfLog.ProcessMemoryBytes / 1048576.0);
            // A null snapshot leaves the vegetation key out of this report.
            var veg = Vegetation.VegetationHealth.TakeLatest();
            if (veg != null) report["vegetation"] = veg;
            // `env` and `worktree` ride here too (docs/server/perf-integration.md): every row is
            // attributable to a commit and a build environment without touching this method again.
            BuildInfo.AddIdentity(report);
            // BuildInfo.AddIdentity runs last, so any key it writes is added after all the
            // measured keys.
            return report;
        }

        /// <summary>
        /// The session's switches that answered off — the switch names alone, never values.
        /// </summary>
        public static JArray FeaturesOff()
        {
            // Holds ids only, in switch order. When every switch is on, the result is an empty
            // array, which Build still attaches once the features have answered.
            var names = new JArray();
            foreach (var feature in ServerFeatures.Switches)
                if (!ServerFeatures.On(feature.Id)) names.Add(feature.Id);
            return names;
        }

        /// <summary>
        /// Whether a window's `featuresOff` should carry the progression switch — off while the
        /// gate is off, the window closed on the site view, and the view was known not to be
        /// training (`ProgressionPlan.md`, "training, never a world").
        /// </summary>
        public static bool ProgressionOffOutsideTutorial(string view, ProgressionRecord record,
            bool? training)
        {
            // All four conditions must hold. A null training value, meaning the shell supplied
            // nothing or did not know, counts as not qualifying, just like true.
            return view == "site" && record != null && !record.On && training == false;
        }

        /// <summary>
        /// Build the `vegetation` (kind "vegetation") envelope: the cheap consolidated vegetation
        /// health snapshot, sent on its own.
        /// </summary>
        public static JObject BuildVegetation(JObject vegetation)
        {
            // Same view fallback as Build; this envelope carries no frame, power, battery or
            // feature keys, and leaves progressionOffAt untouched.
            var (view, site) = (Where != null) ? Where() : ("unknown", null);
            var report = new JObject
            {
                ["sentAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["tier"] = QualityTier.Lite ? "mobile-lite" : (QualityTier.Mobile ? "mobile" : "desktop"),
                ["view"] = view,
                ["foreground"] = Application.isFocused,
                ["device"] = SystemInfo.deviceModel,
                ["os"] = SystemInfo.operatingSystem,
                ["gpu"] = SystemInfo.graphicsDeviceName,
                ["build"] = BuildInfo.Id,
                ["vegetation"] = vegetation
            };
            // Same envelope as build-perf, minus progression.
            if (site != null) report["site"] = site;
            BuildInfo.AddIdentity(report);
            return report;
        }

        /// <summary>
        /// Build, log, and send a captured vegetation health report, behind the same send guards
        /// as `Report`.
        /// </summary>
        public static void ReportVegetation(JObject vegetation)
        {
            // Builds before the guards are checked, so the log line appears even when Send drops
            // the report.
            var report = BuildVegetation(vegetation);
            // Always in the editor log, whatever the server switch says.
            Debug.Log("Vegetation report: " + report.ToString(Formatting.None));
            Send(report);
        }

        /// <summary>
        /// Midpoints round away from zero instead of to even: 0.5 becomes 1 and 2.5 becomes 3 at
        /// zero digits.
        /// </summary>
        private static double Round(double value, int digits) => Math.Round(value, digits, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Build the report now, log it, and — if sending is on and a client is wired — send it.
        /// Reporting every N seconds rather than only at OnDestroy: the releases worth
        /// comparing are measured without quitting between runs.
        /// </summary>
        public static void Report(Window window)
        {
            // Build advances progressionOffAt and takes PowerBudget's report tallies even when
            // sending is off, so calling Report twice for one window changes the second envelope.
            var report = Build(window);
            // Always in the editor log, whatever the server switch says, so the report
            // can be read directly off the device.
            Debug.Log("Perf report: " + report.ToString(Formatting.None));
            Send(report);
        }

        /// <summary>
        /// Base URL of the server that refused; compared with the current client's base URL, so a
        /// client with a different base URL can still send.
        /// </summary>
        private static string refusedBy;
        /// <summary>True while a report is in flight; the next one waits for the roughly-60s cadence.</summary>
        private static bool sending;
        /// <summary>
        /// Monotonic seconds before which nothing is attempted — set only by a failed attempt, so
        /// the steady state pays one comparison.
        /// </summary>
        private static double nextTry;
        /// <summary>Consecutive failures; the wait doubles from two minutes to fifteen.</summary>
        private static int failures;

        /// <summary>
        /// Send now if conditions allow: sending on, nothing in flight, a client wired, not refused
        /// by that client's server, and past any backoff.
        /// </summary>
        private static void Send(JObject report)
        {
            // Cheapest checks first: switched off, already in flight, or no client each drop the
            // report without logging.
            if (!Sends || sending || client == null) return;
            // Captured once so the refusal check, the request and any refusal record all use the
            // same client, even if Use swaps it mid-flight.
            var target = client;
            if (refusedBy == target.BaseUrl) return; // the server already said off; do not ask again
            // Real time since startup ignores timeScale, so a paused game does not stretch the
            // backoff; nextTry stays 0 until a failure sets it.
            if (Time.realtimeSinceStartupAsDouble < nextTry) return; // sized by the latest try
            // The returned task is not awaited. SendAsync catches every exception itself and
            // clears sending in finally, so nothing reaches the caller.
            SendAsync(target, report);
        }

        /// <summary>
        /// One request at a time, so `sending` guards this; a report built while one is in flight
        /// is not sent.
        /// </summary>
        private static async Task SendAsync(AuthorityClient target, JObject report)
        {
            // Set before the first await, so a report built during the request is dropped by Send
            // instead of starting a second request.
            sending = true;
            try
            {
                // Caller-bounded, not the token's defaults: a perf row is confirmatory, the next one
                // starts a fresh ~60 s cadence, so a generous single-attempt cap (`RequestSeconds`)
                // costs nothing and still cannot wedge anything else if the network goes dark.
                using var budget = new CancellationTokenSource();
                // If the request throws on cancellation, the general catch handles it as a failure
                // and applies the backoff.
                budget.CancelAfter(TimeSpan.FromSeconds(RequestSeconds));
                // The reply is the features record too (`routes.json` — "not in the
                // table"), so a check could confirm what the server is answering;
                // everything else here stays fire-and-forget.
                var features = await target.PostJsonAsync(Route, report, budget.Token,
                    allowRefusal: true, attempts: 1); // confirmatory: exactly one request per cadence
                // A null reply changes nothing: no success is counted, and no backoff or problem
                // is recorded.
                if (features != null)
                {
                    ServerFeatures.Apply(features);
                    // Success resets every send state at once: refusal, failure count, wait and
                    // the shown problem.
                    refusedBy = null; // any sign-in re-earns a request
                    failures = 0;
                    nextTry = 0;
                    Sent++;
                    LastProblem = null;
                }
            }
            catch (AuthorityRefusedException refusal)
            {
                // A refusal neither counts as a failure nor sets a wait. Sends stop while the
                // client keeps this base URL; success, which clears refusedBy, needs a client with
                // a different one.
                refusedBy = target.BaseUrl; // hosted default off: stop, and never count this install
                Debug.Log($"Perf report: refused by the server (error {refusal.Error})");
            }
            catch (Exception exception)
            {
                // Wait is 120 s × 2^(failures−1), with the exponent held at 3: 120, 240, 480, then
                // 960 capped to 900 for every later failure, so the shift cannot overflow.
                failures++;
                // Retried, on a doubling wait — and *seen*, where this used to hide behind
                // `PerfLog.Verbose` and leave the released build silent.
                nextTry = Time.realtimeSinceStartupAsDouble
                    + Math.Min(FirstRetrySeconds * (1 << Math.Min(failures - 1, 3)), LongestRetrySeconds);
                // The logged line omits the exception message; LastProblem appends it when the
                // message is non-null.
                var line = $"Perf report: failed ({exception.GetType().Name}, retrying on a backoff)";
                LastProblem = exception.Message == null ? line : line + " — " + exception.Message;
                // Visible on device too — see `Torlavex.Net.TelemetryReport` for why the
                // flag gate missed every hardware log.
                Debug.LogWarning(line);
            }
            finally { sending = false; }
        }

        /// <summary>Test seam: forget the client and every send state.</summary>
        public static void ResetForTest()
        {
            // Puts send state back to its starting values; IntervalSeconds and Sends are readonly
            // and keep their launch-time values.
            client = null;
            refusedBy = null;
            nextTry = 0;
            failures = 0;
            Sent = 0;
            LastProblem = null;
            progressionOffAt = null;
        }

        /// <summary>
        /// Runs once, before the class is first used, so launch arguments are read a single time
        /// per process.
        /// </summary>
        static PerfReport()
        {
            // An unparseable or missing value gives 60 s; parsed values below 20 are raised to 20,
            // so "5" gives 20 and "90" gives 90.
            IntervalSeconds = float.TryParse(LaunchArguments.Value("-perfReportSeconds"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var interval)
                ? Mathf.Max(20f, interval) : 60f;
            // Only the exact value "off" disables sending; a missing argument or any other value
            // leaves it on.
            Sends = LaunchArguments.Value("-perfReport") != "off";
        }
    }
}
