/*
 * Runs the game's start-up and app-shell behaviour and checks what it logs. Each ShellJobTests
 * case starts the player as its own process with Game.Play, against the authority server fixture
 * this class shares. Game.Play takes launch arguments, a predicate that ends the run on a matching
 * log line, a time limit and sometimes a home folder; the case then asserts on run.Lines or on
 * run.Passed self-test checks. ShellRuleTests instead calls the same rules inside the test
 * process, boots EngineLoop and pumps it through Until, and resets the static ErrorReport and
 * EngineLoop state in finally blocks. The last class sets the static anti-aliasing mode on one
 * camera and restores the previous mode afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.UI;
using UnityEngine;
using Xunit;

namespace Torlavex.Tests
{
    // The start-up and app-shell jobs as a player meets them: Player against the authority stand-in, started
    // plainly or with the launch arguments that lead into the job, each run with a per-user folder of its own.
    public sealed class ShellJobTests : IClassFixture<AuthorityTests.Server>
    {
        /// <summary>
        /// One server fixture, shared by every test in this class; its Url is passed to each run as
        /// -authority.
        /// </summary>
        readonly AuthorityTests.Server server;

        public ShellJobTests(AuthorityTests.Server server) => this.server = server;

        [Fact]
        public void A_plain_launch_opens_the_planetary_view_from_the_loading_screen()
        {
            // The run stops on the last self-test line, so the checks printed before it are in the
            // log when the asserts read it.
            var run = Game.Play(new[] { "-authority", server.Url, "-selfTest", "-introCheckTest" },
                line => line.StartsWith("SelfTest PASS: the planetary view lists"), 240);
            // run.Log is the failure message, so a failed check prints the whole log of the run.
            Assert.True(run.Passed("the app starts on the planetary view (Globe)"), run.Log);
            Assert.True(run.Passed("the startup screen's title is the opening title (Loading…)"));
            // The welcome site is built behind the globe, with its world from the authority.
            Assert.Contains(run.Lines, l => l.line.Contains("first world snapshot applied"));
        }

        [Fact]
        public void A_start_while_a_tutorial_is_in_progress_reopens_its_site_instead_of_the_globe()
        {
            // The device holds the backyard's pack, as after the player travelled there (the pack cache keeps a bundle by its hash).
            var assets = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Game.Player), "..", "..", "..", "..", "Assets"));
            var bundle = File.ReadAllBytes(Path.Combine(assets, "StreamingAssets", "Torlavex", "Generated", "packs", "LinuxPlayer", "project-backyard.bundle"));
            var cache = Game.NewFolder("packs");
            var bundles = Directory.CreateDirectory(Path.Combine(cache, "LinuxPlayer", "bundles")).FullName;
            // The cache file is named by the lowercase hex of the bundle's SHA-256 (64 characters,
            // then ".bundle"), so a cache lookup by hash finds it and the backyard can open
            // without a travel.
            File.WriteAllBytes(Path.Combine(bundles, Convert.ToHexStringLower(SHA256.HashData(bundle)) + ".bundle"), bundle);
            // -testTutorialReopen records the backyard's tutorial as started on this device before the start decides.
            var run = Game.Play(new[] { "-authority", server.Url, "-selfTest", "-tutorialReopenTest", "-testTutorialReopen", "backyard", "-packCache", cache },
                line => line.Contains("the reopen opened the backyard without a travel"), 240);
            Assert.Contains(run.Lines, l => l.line.StartsWith("Reopen: the app closed in backyard"));
            Assert.True(run.Passed("the reopen opened the backyard, not the planetary view (site backyard, view Site)"), run.Log);
            Assert.True(run.Passed("the reopen opened the backyard without a travel"));
        }

        [Fact]
        public void The_mobile_quality_tier_paces_frames_by_the_power_budget()
        {
            // -powerTestSeconds 5 sets how long the power test measures; the run ends on the
            // frame-rate cap check.
            var run = Game.Play(new[] { "-authority", server.Url, "-site", "pacific-flight", "-quality", "mobile", "-selfTest", "-powerTest", "-powerTestSeconds", "5" },
                line => line.Contains("field, high view: the frame-rate cap applies"), 240);
            Assert.Contains(run.Lines, l => l.line.StartsWith("Quality tier: mobile"));
            Assert.True(run.Passed("the power budget paces frames (the mobile tier: -quality mobile)"), run.Log);
            Assert.True(run.Passed("field, high view: the frame-rate cap applies"));
        }

        [Fact]
        public void A_start_whose_server_does_not_answer_opens_the_server_picker_which_closes_once_the_server_answers()
        {
            // A URL that nothing answers on when the run starts, so the game's first server check
            // fails and it opens the picker.
            string url = Game.FreeUrl();
            // Stays null until the picker opens; the finally block reads it to stop the server
            // this test started.
            Process late = null;
            try
            {
                var run = Game.Play(new[] { "-authority", url }, line =>
                {
                    // The world server comes up once the picker is open.
                    if (line.StartsWith("Server picker: open") && late == null)
                        late = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                            { ArgumentList = { AuthorityServer, "--urls", url }, UseShellExecute = false });
                    // The run ends once the game reports that the server answers; the asserts
                    // below then check the warning and the exact closing line.
                    return line.StartsWith("Server picker: the world server answers now");
                }, 180);
                Assert.Contains(run.Lines, l => l.line.StartsWith("Warning: Server picker: The world server on this computer does not answer."));
                Assert.Contains(run.Lines, l => l.line == "Server picker: the world server answers now; closing the picker that opened for it.");
            }
            finally
            {
                // Kill(true) also ends the process's child processes, and being in finally it runs
                // even when an assert above failed.
                if (late != null && !late.HasExited) late.Kill(true);
                late?.Dispose();
            }
        }

        [Fact]
        public void A_site_that_cannot_be_built_from_its_files_fails_the_start_with_the_build_message_and_no_server_choice()
        {
            // A site id with no files, so reading the site fails at start-up.
            var run = Game.Play(new[] { "-authority", server.Url, "-site", "no-such-site" },
                line => line.StartsWith("Error report: {") && line.Contains("Startup failed"), 120);
            // The failed screen's text, as the game reports the error it logged.
            var failure = run.Lines.Select(l => l.line).Where(l => l.StartsWith("Error report: {") && l.Contains("Startup failed"))
                .Select(l => (string)JObject.Parse(l.Substring("Error report: ".Length))["message"]).FirstOrDefault();
            Assert.NotNull(failure);
            Assert.StartsWith("Startup failed: Torlavexation could not start. The app could not build no-such-site from its files (step \"Reading the site\"). Update or reinstall the app.", failure);
            Assert.Contains("Details: FileNotFoundException: Site data is missing", failure);
            // The message ends with the server choice, which is None because the start failed
            // before any server was chosen.
            Assert.EndsWith("Server choice: None.", failure);
        }

        [Fact]
        public void A_start_that_cannot_draw_opens_again_with_lighter_graphics_then_shows_the_message()
        {
            // Both runs get this home folder, so the second finds the rescue file the first left
            // in its user data.
            var home = Game.NewFolder("home");
            var restart = Path.Combine(Game.NewFolder("launcher"), "restart.txt");
            // -drawCheck fail makes every start fail its draw check; -restartFile names the file
            // where the game leaves its restart request.
            string[] launch = { "-authority", server.Url, "-site", "pacific-flight", "-drawCheck", "fail", "-restartFile", restart };
            // With no stop predicate the run lasts until the game exits on its own, which it
            // should do cleanly (exit code 0) after asking for the restart.
            var first = Game.Play(launch, null, 180, home);
            Assert.Equal(0, first.ExitCode);
            Assert.Contains("opening again as rescue start 2 of 2 with lighter graphics", File.ReadAllText(restart));
            // The launcher opens the game again as it was launched; the game finds its rescue file.
            var second = Game.Play(launch, line => line.StartsWith("Draw message:"), 180, home);
            Assert.Contains(second.Lines, l => l.line.StartsWith("Draw rescue: this is rescue start 2 of 2, with lighter graphics (-quality mobile -memoryTier lite -canvas native)"));
            Assert.Contains(second.Lines, l => l.line.StartsWith("Quality tier: mobile"));
            // This is rescue start 2 of 2, so instead of asking for a third start the game shows
            // the message.
            Assert.Contains(second.Lines, l => l.line == "Draw rescue: showing the system's message (2 starts could not draw).");
        }

        [Fact]
        public void The_errors_a_run_logs_reach_the_servers_error_reports()
        {
            var errors = Path.Combine(ServerFolder(), "dev", "errors");
            Directory.CreateDirectory(errors);
            // The errors folder is shared with other runs, so only files that were absent before
            // this run count as its reports.
            var before = Directory.GetFiles(errors).ToHashSet();
            var run = Game.Play(new[] { "-authority", server.Url, "-site", "pacific-flight" },
                _ => Directory.GetFiles(errors).Count(f => !before.Contains(f)) >= 2, 120);
            var reports = Directory.GetFiles(errors).Where(f => !before.Contains(f)).Select(f => JObject.Parse(File.ReadAllText(f))).ToList();
            Assert.True(reports.Count >= 2, $"{reports.Count} reports arrived");
            // Each is a report the run made of an error it logged (the game prints each report it makes).
            var logged = run.Lines.Select(l => l.line).Where(l => l.StartsWith("Error report: {"))
                .Select(l => (string)JObject.Parse(l.Substring("Error report: ".Length))["message"]).ToHashSet();
            foreach (var report in reports)
            {
                Assert.Equal("LinuxPlayer", (string)report["platform"]);
                // Each report that arrived must carry the message of an error-report line this run
                // printed.
                Assert.Contains((string)report["message"], logged);
            }
        }

        [Fact]
        public void A_newer_staging_version_shows_its_notice_after_the_running_job_and_Not_now_closes_it()
        {
            var run = Game.Play(new[] { "-authority", server.Url, "-site", "pacific-flight", "-selfTest", "-stagingTest" },
                line => line.StartsWith("SelfTest PASS: a Dev build shows no notice"), 300);
            Assert.True(run.Passed("no notice on the first launch of this build"), run.Log);
            Assert.True(run.Passed("after the job, the notice says \"Staging version 5 is available."));
            Assert.True(run.Passed("Not now closes the notice"));
            Assert.True(run.Passed("the notice does not come back in the same launch"));
        }

        /// <summary>
        /// The server's path comes from the test assembly's AssemblyMetadata entry keyed
        /// "AuthorityServer"; Single throws unless there is exactly one.
        /// </summary>
        static readonly string AuthorityServer = typeof(ShellJobTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AuthorityServer").Value;

        // The folder where the stand-in keeps what the game sends (it names it in its feedback answer).
        string ServerFolder()
        {
            using var http = new HttpClient();
            // Blocks on the GET; the /feedback answer's "folder" is a path, and its parent
            // directory is the server folder.
            var feedback = JObject.Parse(http.GetStringAsync(server.Url + "/feedback").Result);
            return Path.GetDirectoryName((string)feedback["folder"]);
        }

        // A plain start of this staging build (Resources/build-info.json, kit-info.json) asks the channel page for a
        // newer kit; nothing answers there from this machine.
        [Fact]
        public void A_plain_start_runs_the_update_check()
        {
            // Stops at the first update-check line for the kit URL; the asserts then require that
            // line to say the URL did not answer, and that the check was never switched off.
            var run = Game.Play(new[] { "-authority", server.Url }, line => line.StartsWith("Update check: " + UpdateCheck.KitUrl), 120);
            Assert.Contains(run.Lines, l => l.line.StartsWith("Update check: " + UpdateCheck.KitUrl + " did not answer"));
            Assert.DoesNotContain(run.Lines, l => l.line.StartsWith("Update check: off"));
        }
    }

    // The rules the start-up and app-shell jobs rest on, run in this process.
    [Collection(Game.InProcess)]
    public sealed class ShellRuleTests : IClassFixture<AuthorityTests.Server>
    {
        readonly AuthorityTests.Server server;

        public ShellRuleTests(AuthorityTests.Server server) => this.server = server;

        [Fact]
        public void Error_reports_queued_while_one_is_sent_are_each_delivered_in_turn()
        {
            // Booted before ErrorReport is reset and used, and reset in finally so later
            // in-process tests start with a fresh loop.
            EngineLoop.Boot(null);
            ErrorReport.ResetForTest();
            try
            {
                var errors = Path.Combine(ServerFolderOf(server), "dev", "errors");
                Directory.CreateDirectory(errors);
                var before = Directory.GetFiles(errors).ToHashSet();
                // A fresh mark on every message keeps reports from earlier runs in the shared
                // folder from matching.
                string mark = Guid.NewGuid().ToString("N");
                var arrived = new System.Collections.Generic.List<string>();
                // Arrived, and the game has its answer (so the next report may send the next one waiting).
                bool Delivered(string message)
                {
                    var files = Directory.GetFiles(errors).Where(f => !before.Contains(f)).ToList();
                    arrived = files.Select(f => (string)JObject.Parse(File.ReadAllText(f))["message"]).ToList();
                    // Needs both the message on disk and ErrorReport.Sent equal to the count of
                    // new files, so the game has taken the server's answer and not merely sent the
                    // request.
                    return arrived.Contains(mark + " " + message) && ErrorReport.Sent == files.Count;
                }
                // Connected as the game connects before it hands the client on.
                var client = new AuthorityClient(new AuthorityConfig { BaseUrl = server.Url, SiteId = "pacific-flight" }, null);
                var session = client.EnsureSessionAsync(CancellationToken.None);
                // The session task finishes only while Until pumps the engine loop.
                Until(() => session.IsCompleted);
                // Reading the build's identity once lets its one-time notice be reported now; the
                // reset that follows clears the count, so Sent starts at zero for the marked
                // reports.
                ErrorReport.Build("unity-error", null, null, null, null);   // the build's identity, read once, reports its own notice
                ErrorReport.ResetForTest();
                ErrorReport.Use(client);
                ErrorReport.Report("unity-error", mark + " first", null, null);
                ErrorReport.Report("unity-error", mark + " second", null, null);
                ErrorReport.Report("unity-error", mark + " third", null, null);
                // Three reports are queued but only the first is awaited; the second and third
                // wait behind it.
                Until(() => Delivered("first"), () => string.Join(" | ", arrived));
                // Each later report sends the next one waiting.
                ErrorReport.Report("unity-error", mark + " fourth", null, null);
                Until(() => Delivered("second"), () => string.Join(" | ", arrived));
                ErrorReport.Report("unity-error", mark + " fifth", null, null);
                Until(() => Delivered("third"), () => string.Join(" | ", arrived));
            }
            finally
            {
                // ErrorReport is static, so it is reset whether or not the test passed.
                ErrorReport.ResetForTest();
                EngineLoop.Reset();
            }
        }

        [Fact]
        public void The_server_check_finds_the_stand_in_ready_and_a_closed_port_unreachable()
        {
            EngineLoop.Boot(null);
            try
            {
                var ready = ServerCheck.RunAsync(server.Url, CancellationToken.None);
                Until(() => ready.IsCompleted);
                Assert.Equal(ServerCheck.Outcome.Ready, ready.Result.Outcome);
                // Nothing listens on a free URL, so the check must end Unreachable; its title
                // names the loopback address 127.0.0.1.
                string dead = Game.FreeUrl();
                var gone = ServerCheck.RunAsync(dead, CancellationToken.None);
                Until(() => gone.IsCompleted);
                Assert.Equal(ServerCheck.Outcome.Unreachable, gone.Result.Outcome);
                Assert.StartsWith("Can't reach 127.0.0.1:", gone.Result.Title);
            }
            finally { EngineLoop.Reset(); }
        }

        [Fact]
        public void A_draw_rescue_restarts_only_early_in_a_first_start_that_can_restart_and_has_no_unread_file()
        {
            var folder = Game.NewFolder("rescue");
            // WhyNoRestart gives null when a restart is allowed and a reason otherwise. Start 1
            // after 10 s with a folder gives null; start 2 is refused, as is 61 s of running, a
            // launcher reason, or a null folder.
            Assert.Null(DrawRescue.WhyNoRestart(1, 10f, folder, false, null));
            Assert.Equal("2 starts could not draw", DrawRescue.WhyNoRestart(2, 10f, folder, false, null));
            Assert.StartsWith("the game has run for 61 s", DrawRescue.WhyNoRestart(1, 61f, folder, false, null));
            Assert.Equal("no launcher", DrawRescue.WhyNoRestart(1, 10f, folder, false, "no launcher"));
            Assert.StartsWith("the game has no user-data folder", DrawRescue.WhyNoRestart(1, 10f, null, false, null));
            // WriteFile gives null when the file was written; from then on the folder holds an
            // unread rescue file, so the same first start is refused.
            Assert.Null(DrawRescue.WriteFile(folder, DateTime.UtcNow, 2));
            Assert.StartsWith("draw-rescue.txt from an earlier start is still unread", DrawRescue.WhyNoRestart(1, 10f, folder, false, null));
        }

        [Fact]
        public void Closing_the_window_asks_first_only_on_a_desktop_player_that_a_person_runs_and_never_holds_a_restart()
        {
            // Fixes the second and third flags to false and names the rest, so each case below
            // changes one thing from a Windows or macOS player a person runs.
            bool Asks(RuntimePlatform platform, bool confirmed = false, bool restarting = false, bool automation = false, bool phone = false, params string[] args) =>
                Hud.ShouldConfirmWindowQuit(platform, false, false, phone, confirmed, restarting, automation, args);
            Assert.True(Asks(RuntimePlatform.WindowsPlayer));
            Assert.True(Asks(RuntimePlatform.OSXPlayer));
            // The Linux player does not ask, even with every other flag off.
            Assert.False(Asks(RuntimePlatform.LinuxPlayer));
            Assert.False(Asks(RuntimePlatform.WindowsPlayer, confirmed: true));
            Assert.False(Asks(RuntimePlatform.WindowsPlayer, restarting: true));
            // Called directly to pass the trailing argument: macOS with restarting set and that
            // last argument true still closes without asking.
            Assert.False(Hud.ShouldConfirmWindowQuit(RuntimePlatform.OSXPlayer, false, false, false, false, true, false, null, true));
            Assert.False(Asks(RuntimePlatform.OSXPlayer, automation: true));
            Assert.False(Asks(RuntimePlatform.OSXPlayer, phone: true));
            // A -selfTest launch argument counts as automation, so the window closes without
            // asking.
            Assert.False(Asks(RuntimePlatform.WindowsPlayer, args: "-selfTest"));
        }

        static string ServerFolderOf(AuthorityTests.Server server)
        {
            using var http = new HttpClient();
            var feedback = JObject.Parse(http.GetStringAsync(server.Url + "/feedback").Result);
            return Path.GetDirectoryName((string)feedback["folder"]);
        }

        /// <summary>
        /// Waits up to 30 s for done, stepping the engine loop and sleeping 5 ms between checks; on
        /// timeout the assert message adds the state text when one is given.
        /// </summary>
        static void Until(Func<bool> done, Func<string> state = null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out. " + state?.Invoke());
                EngineLoop.Step();
                Thread.Sleep(5);
            }
        }
    }

    // Job 7's anti-aliasing: under TAA a held camera blends in at least as much history, and clamps it no tighter,
    // than URP's defaults (0.9 and 0.9), the values it eases to while the camera moves.
    [Collection(Game.InProcess)]
    public sealed class TemporalAntialiasingTests
    {
        [Fact]
        public void A_held_camera_under_TAA_keeps_its_history()
        {
            // The mode is static and shared by in-process tests, so it is saved here and put back
            // in finally.
            var before = Torlavex.World.TemporalAntialiasing.Current;
            var camera = new GameObject("taa camera").AddComponent<Camera>();
            try
            {
                Torlavex.World.TemporalAntialiasing.Set(Torlavex.World.TemporalAntialiasing.Mode.Taa, false);
                Torlavex.World.TemporalAntialiasing.ApplyCamera(camera);
                // The settings come from URP's additional camera data that ApplyCamera wrote to
                // this camera.
                var taa = UnityEngine.Rendering.Universal.CameraExtensions.GetUniversalAdditionalCameraData(camera).taaSettings;
                Assert.True(taa.baseBlendFactor >= 0.9f, $"blend {taa.baseBlendFactor}");
                Assert.True(taa.varianceClampScale >= 0.9f, $"clamp {taa.varianceClampScale}");
            }
            finally
            {
                Torlavex.World.TemporalAntialiasing.Set(before, false);
                // Removes the test camera so it does not stay in the scene for later tests.
                UnityEngine.Object.DestroyImmediate(camera.gameObject);
            }
        }
    }
}
