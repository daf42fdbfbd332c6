using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Torlavex.Tests
{
    // The unattended launch modes as a player starts them: Player with the mode's launch arguments against
    // the authority stand-in (with a data folder of its own, to read what the game sent it); each mode runs
    // to its end, writes its files and quits with its exit code, or is ended once it has shown its result.
    public sealed class LaunchModeJobTests : IClassFixture<AuthorityTests.Server>
    {
        readonly AuthorityTests.Server server;

        public LaunchModeJobTests(AuthorityTests.Server server) => this.server = server;

        [Fact]
        public void WindowCapture_shoots_each_view_and_quits_with_the_memory_report_beside_each_and_the_perf_report_sent()
        {
            // The instruments (-memoryReport, -perfLog and its report every -perfReportSeconds, 20 at the least)
            // ride along: the capture writes a memory report beside each view, the perf report goes to dev/perf.
            string output = Game.NewFolder("window-capture"), perf = Path.Combine(server.Data, "dev", "perf");
            string[] Reports() => Directory.Exists(perf) ? Directory.GetFiles(perf) : new string[0];
            var before = Reports();
            var run = Game.Play(new[] { "-authority", server.Url, "-site", "pacific-flight", "-windowCapture", output,
                "-memoryReport", "-perfLog", "-perfReportSeconds", "20" });
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Window capture: done", run.Log);
            foreach (var view in new[] { "overview-h12", "eye-forest-h12" })
            {
                Assert.True(File.Exists(Path.Combine(output, view + ".png")), view);
                Assert.Contains("\"label\"", File.ReadAllText(Path.Combine(output, "memory-" + view + ".json")));
            }
            Assert.Contains(run.Lines, l => l.line.StartsWith("Performance: "));
            Assert.Contains(Reports().Except(before), file => JObject.Parse(File.ReadAllText(file))["fps"] != null);
        }

        [Fact]
        public void A_device_run_gates_the_benchmark_records_it_counted_and_sends_its_report()
        {
            string folder = Game.NewFolder("device-run"), output = Path.Combine(folder, "benchmark");
            var run = Game.Play(new[] { "-authority", server.Url, "-site", "pacific-flight", "-deviceRun", "t5", "-deviceRunFolder", folder,
                "-benchmark", output, "-benchmarkViews", "overview,top", "-benchmarkFrames", "30", "-reportServer", server.Url });
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("\"views\"", File.ReadAllText(Path.Combine(output, "benchmark.json")));
            var events = File.ReadAllLines(Path.Combine(folder, "device-runs.state.txt")).Select(JObject.Parse).ToList();
            Assert.Equal(new[] { "started", "counted" }, events.Select(e => (string)e["event"]).Take(2));
            Assert.All(events, e => Assert.Equal("t5", (string)e["run"]));
            var sent = run.Lines.Select(l => l.line).Single(line => line.StartsWith("Device run: report "));
            string id = sent.Split(' ')[3];
            Assert.True(File.Exists(Path.Combine(server.Data, "dev", "reports", id + ".gz")), sent);
        }

        [Fact]
        public void A_device_run_that_cannot_record_its_start_quits_with_1_before_measuring()
        {
            string folder = Path.Combine(Game.NewFolder("device-run"), "not-there"), output = Path.Combine(folder, "..", "benchmark");
            var run = Game.Play(new[] { "-authority", server.Url, "-site", "pacific-flight", "-deviceRun", "t5", "-deviceRunFolder", folder,
                "-benchmark", output, "-benchmarkViews", "overview", "-benchmarkFrames", "30" });
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Error: Device run t5: the state file cannot be written, so started is not recorded", run.Log);
            Assert.False(File.Exists(Path.Combine(output, "benchmark.json")));
        }

        [Fact]
        public void A_plain_launch_with_a_state_folder_and_a_capture_report_waiting_plays_on()
        {
            // No run and no run's report to send: the waiting report is the game's own to retry, and the game plays.
            string folder = Game.NewFolder("device-run"), user = Game.NewFolder("user"), pending = Path.Combine(user, "Reports", "pending");
            Directory.CreateDirectory(pending);
            File.WriteAllBytes(Path.Combine(pending, "capture-old.tar.gz"), new byte[] { 31, 139 });
            var run = Game.Play(new[] { "-authority", server.Url, "-site", "pacific-flight", "-deviceRunFolder", folder, "-userData", user }, seconds: 30);
            Assert.Null(run.ExitCode);
        }

        [Fact]
        public void A_launch_that_takes_up_an_earlier_runs_report_marks_that_run_reported()
        {
            // A run's not-counted outcome left unreported: the launch sends it and marks that run's outcome reported.
            string folder = Game.NewFolder("device-run");
            File.WriteAllText(Path.Combine(folder, DeviceRunQueue.StateFileName), "{\"run\":\"t4\",\"event\":\"not-counted\",\"at\":\"2026-01-01T00:00:00Z\"}\n");
            Game.Play(new[] { "-authority", server.Url, "-site", "pacific-flight", "-deviceRunFolder", folder, "-reportServer", server.Url }, seconds: 25);
            Assert.Empty(DeviceRunQueue.Unreported(folder));
        }

        [Fact]
        public void A_travel_load_benchmark_takes_its_later_view_shots_before_it_measures()
        {
            // The views are shot again 20 s after the arrival; they move the camera, so the warm-up and jumps wait for them.
            string output = Game.NewFolder("load-bench");
            var run = Game.Play(new[] { "-authority", server.Url, "-loadBenchmark", output, "-loadBenchmarkTravel", "ohia-lani",
                "-loadBenchmarkShots", "0.5", "-loadBenchmarkViewsAt", "a=0,0,30,0.3,0", "-loadBenchmarkLaterSeconds", "20" });
            Assert.Equal(0, run.ExitCode);
            Assert.True(File.Exists(Path.Combine(output, "site-a-later.png")));
            var report = JObject.Parse(File.ReadAllText(Path.Combine(output, "loadbench.json")));
            Assert.True((double)report["interactiveSeconds"] - (double)report["firstFrameSeconds"] >= 20, report.ToString());
        }

        [Fact]
        public void ServerPickerTest_opens_the_picker_by_itself_when_the_launch_server_does_not_answer()
        {
            string dead = Game.FreeUrl();
            // The walk goes on to clicks that the engine stand-in does not deliver (it lays nothing out): the
            // run is ended once the picker's first page has been checked.
            var run = Game.Play(new[] { "-authority", dead, "-site", "pacific-flight", "-serverPickerTest", "-serverPickerTestMode", "unreachable",
                "-serverPickerTestServer", server.Url, "-serverPickerTestHold", "0" }, line => line.StartsWith("ServerPickerTest: showing"), 200);
            // "showing unreachable-opened" follows only a picker that opened by itself in this mode.
            Assert.Contains("ServerPickerTest: PASS first page: the picker has no access code field", run.Log);
            Assert.Contains("ServerPickerTest: showing unreachable-opened", run.Log);
        }

        [Fact]
        public void The_tree_and_preview_captures_write_their_pictures_and_quit_with_0()
        {
            // -captureTrees shoots the species' growth row from each distance; -capturePreviews each species at five poses.
            string trees = Game.NewFolder("tree-capture"), previews = Game.NewFolder("preview-capture");
            var run = Game.Play(new[] { "-authority", server.Url, "-site", "pacific-flight", "-captureViews", trees, "-captureTrees", "kiawe" });
            Assert.Equal(0, run.ExitCode);
            Assert.True(File.Exists(Path.Combine(trees, "trees", "kiawe-row-160m.png")));
            run = Game.Play(new[] { "-authority", server.Url, "-site", "pacific-flight", "-captureViews", previews, "-capturePreviews", "kiawe" });
            Assert.Equal(0, run.ExitCode);
            Assert.True(File.Exists(Path.Combine(previews, "previews", "kiawe-pose4-play.png")));
        }

        [Fact]
        public void The_event_capture_plays_the_site_s_Blackburn_blues_from_its_wildlife_criteria_and_quits_with_0()
        {
            // The site's wildlife-criteria.json gives the blue-swarm event; -windowEventForce triggers it as Dev does.
            string output = Game.NewFolder("event-capture");
            var run = Game.Play(new[] { "-authority", server.Url, "-site", "pacific-flight", "-windowCapture", output,
                "-windowEvent", "blues", "-windowEventForce", "-windowEventSeconds", "3" });
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Wildlife events: blue-swarm plays (Dev)", run.Log);
            Assert.Contains("blue-swarm starts in area", File.ReadAllText(Path.Combine(output, "event", "log.txt")));
        }

        [Fact]
        public void The_arrival_capture_brings_the_Kamehameha_to_a_koa_that_reaches_stage_2_while_the_view_rests()
        {
            // A koa planted as the game shows its world is at stage 1 when the capture's view comes to rest; at stage 2
            // the ʻamakihi's turn evaluates its area, and the Kamehameha, next in the criteria, must still be tried there.
            string output = Game.NewFolder("arrival-capture"), query = "/actions?world=test%2Farrival&site=pacific-flight";
            using var http = new HttpClient();
            var session = http.PostAsync(server.Url + "/session", new StringContent("{}", Encoding.UTF8, "application/json")).Result;
            string token = (string)JObject.Parse(session.Content.ReadAsStringAsync().Result)["token"], planted = null;
            bool Plant(string line)
            {
                if (planted != null || !line.Contains("first world snapshot applied")) return false;
                var actions = new HttpRequestMessage(HttpMethod.Post, server.Url + query) { Content = new StringContent(new JObject {
                    ["protocolVersion"] = 1, ["clientId"] = "arrival-test", ["actions"] = new JArray(
                        new JObject { ["id"] = "seed", ["type"] = "debug.seed", ["species"] = "acacia-koa", ["amount"] = 1 },
                        new JObject { ["id"] = "koa", ["type"] = "plant", ["cell"] = "8d5d101856ac57f", ["species"] = "acacia-koa", ["placement"] = "centered" }) }
                    .ToString(), Encoding.UTF8, "application/json") };
                actions.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                planted = http.Send(actions).Content.ReadAsStringAsync().Result;
                return false;
            }
            var run = Game.Play(new[] { "-authority", server.Url, "-world", "test/arrival", "-site", "pacific-flight", "-windowCapture", output,
                "-windowArrival", "-windowArrivalSeconds", "150", "-captureFocus", "5.708,-5.232" }, Plant, 300);
            Assert.NotNull(planted);
            Assert.All(JObject.Parse(planted)["results"], result => Assert.True((bool)result["accepted"], planted));
            Assert.Equal(0, run.ExitCode);
            string log = File.ReadAllText(Path.Combine(output, "arrival", "log.txt"));
            Assert.Contains("kamehameha starts toward plant", log);
            Assert.Contains("landed", log);
        }
    }

    // The developer tools and the self-test harness as a player meets them: Player with -selfTest and one
    // sub-flag against the authority stand-in; the harness drives the tool from its key or button and prints
    // a PASS line for each result it sees (checks of pointer picking and sizes fail under the engine
    // stand-in, which lays nothing out, and are not read here).
    public sealed class DevToolJobTests : IClassFixture<AuthorityTests.Server>
    {
        readonly AuthorityTests.Server server;

        public DevToolJobTests(AuthorityTests.Server server) => this.server = server;

        Game SelfTest(string flag, Func<string, bool> until = null) =>
            Game.Play(new[] { "-authority", server.Url, "-site", "pacific-flight", "-selfTest", flag }, until, 240);

        [Fact]
        public void The_dev_panel_opens_from_its_key_when_the_authority_allows_developer_tools()
        {
            var run = SelfTest("-devTest", line => line.StartsWith("SelfTest PASS: the Dev panel opens"));
            Assert.True(run.Passed("the authority allows developer tools"));
            Assert.True(run.Passed("the Dev panel opens"));
        }

        [Fact]
        public void The_character_creator_opens_from_the_dev_panel_with_a_new_player_in_the_middle()
        {
            var run = SelfTest("-characterCreatorTest", line => line.Contains("SelfTest PASS: the clips drive the skeleton") || line.Contains("SelfTest FAIL: the clips drive the skeleton"));
            Assert.True(run.Passed("the Dev panel has no Character creator entry while Hud.CharacterCreatorInDev is off"));
            Assert.True(run.Passed("Dev › Character creator opens the page"));
            // The stage stands on the blank placeholder models and shaders in Resources/Characters, and their clips move its bones.
            run.AssertPassed("the stage stands", "a new player starts in the middle", "the clips drive the skeleton");
        }

        [Fact]
        public void A_server_holding_the_saved_worlds_of_two_owners_opens_the_saved_worlds_recovery_instead_of_guessing()
        {
            // Two players' worlds on a stand-in, which is then restarted on its folder.
            using var first = new AuthorityTests.Server();
            using (var http = new HttpClient())
                foreach (var world in new[] { "unity/dev", "unity/second" })
                {
                    var session = http.PostAsync(first.Url + "/session", new StringContent("{}", Encoding.UTF8, "application/json")).Result;
                    string token = (string)JObject.Parse(session.Content.ReadAsStringAsync().Result)["token"];
                    var snapshot = new HttpRequestMessage(HttpMethod.Get, first.Url + "/snapshot?world=" + Uri.EscapeDataString(world) + "&site=pacific-flight");
                    snapshot.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    Assert.True(http.Send(snapshot).IsSuccessStatusCode);
                }
            using var restarted = new AuthorityTests.Server(first.Data);
            // The start that fails goes back to the planetary view, where the problem shows.
            var run = Game.Play(new[] { "-authority", restarted.Url, "-site", "pacific-flight" }, line => line.StartsWith("Surfaces: view Travel → Planet"), 120);
            var shown = run.Lines.Select(l => l.line).LastOrDefault(line => line.StartsWith("Error: Problem shown:"));
            Assert.NotNull(shown);
            Assert.Contains("This world server has saved worlds, but the game can't tell which ones are yours", shown);
            Assert.Contains("press “Reopen” beside them", shown);
        }

        [Fact]
        public void A_self_test_whose_checks_all_pass_says_so_and_exits_with_0()
        {
            var run = SelfTest("-layoutTest");
            Assert.True(run.Passed("world snapshot received"));
            Assert.Contains("SelfTest: all steps passed.", run.Log);
            Assert.Equal(0, run.ExitCode);
        }
    }
}
