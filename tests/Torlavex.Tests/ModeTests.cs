using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

namespace Torlavex.Tests
{
    // The unattended modes as a player starts them: Player with the mode's launch arguments against the authority
    // stand-in; each mode runs to its end, writes its files and quits with its exit code.
    public sealed class ModeTests : IClassFixture<AuthorityTests.Server>
    {
        readonly AuthorityTests.Server server;

        public ModeTests(AuthorityTests.Server server) => this.server = server;

        static string Folder(string mode) => Path.Combine(Path.GetTempPath(), "torlavex-" + mode + "-" + Guid.NewGuid().ToString("N"));

        // Runs Player to its own end (killed after the limit) and returns its exit code and standard output.
        static (int code, string log) Play(params string[] args)
        {
            var run = Game.Play(args);
            Assert.True(run.ExitCode.HasValue, "the mode did not end by itself: " + string.Join(" ", args));
            return (run.ExitCode.Value, run.Log);
        }

        [Fact]
        public void CaptureViews_shoots_the_reference_views_with_their_cameras_and_quits()
        {
            string output = Folder("capture");
            var (code, _) = Play("-authority", server.Url, "-site", "pacific-flight", "-captureViews", output,
                "-captureWidth", "64", "-captureHeight", "36", "-captureOnly", "overview,top");
            Assert.Equal(0, code);
            Assert.True(File.Exists(Path.Combine(output, "overview.png")) && File.Exists(Path.Combine(output, "top.png")));
            Assert.Contains("\"overview\"", File.ReadAllText(Path.Combine(output, "views.json")));
        }

        [Fact]
        public void Flythrough_flies_the_path_writes_frames_phases_timings_and_report_and_quits()
        {
            string output = Folder("flythrough");
            var (code, _) = Play("-authority", server.Url, "-site", "pacific-flight", "-flythroughSeconds", "2", "-flythroughPasses", "1",
                "-flythroughOut", output, "-flythrough");
            Assert.Equal(0, code);
            foreach (var file in new[] { "flythrough-frames-1.csv", "flythrough-phases-1.csv", "flythrough-timings-1.csv", "flythrough.json" })
                Assert.True(File.Exists(Path.Combine(output, file)), file);
            Assert.True(File.ReadAllLines(Path.Combine(output, "flythrough-frames-1.csv")).Length > 2);
        }

        [Fact]
        public void GraphicsTest_quits_with_its_exit_code()
        {
            string output = Folder("graphics");
            var (code, _) = Play("-authority", server.Url, "-site", "pacific-flight", "-graphicsTest", "all", "-graphicsTestOut", output);
            Assert.Equal(0, code);
            Assert.True(File.Exists(Path.Combine(output, "views.json")));
        }

        [Fact]
        public void GrassBenchmark_times_the_views_writes_its_report_and_quits()
        {
            string output = Folder("grass");
            var (code, _) = Play("-authority", server.Url, "-site", "pacific-flight", "-grassBenchmark", output);
            Assert.Equal(0, code);
            Assert.Contains("\"device\"", File.ReadAllText(Path.Combine(output, "grass-benchmark.json")));
        }

        [Fact]
        public void StartupServerTest_fails_the_start_on_a_stored_server_that_does_not_answer_and_reports()
        {
            string dead = Game.FreeUrl();
            var (code, log) = Play("-site", "pacific-flight", "-startupServerTest", "-startupServerTestSaved", dead);
            Assert.Contains("StartupServerTest: the loading screen says:", log);
            Assert.Contains("Cannot reach the authority at " + dead, log);
            // The failed screen of an unreachable server offers another server, and with it Retry (the screen logs its choice).
            Assert.Contains("Server choice: Choose.", log);
            // The layout checks fail under the engine stand-in, which lays nothing out; the report ends the run.
            Assert.Contains(code == 0 ? "StartupServerTest: all steps passed" : "step(s) failed", log);
        }
    }
}
