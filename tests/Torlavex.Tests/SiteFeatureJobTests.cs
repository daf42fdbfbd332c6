using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Torlavex.Tests
{
    // The site's features as a player meets them: Player (the scene's camera and SiteBootstrap, the frame loop)
    // against the authority stand-in, driven by the game's own self-test harness from where a player starts
    // each job (its key, its button's handler, the landing). Each test asserts the job's result: the world the
    // authority sent back, the file written, the screen that opened. Each run keeps a per-user folder of its own.
    public sealed class SiteFeatureJobTests : IClassFixture<AuthorityTests.Server>
    {
        readonly AuthorityTests.Server server;

        public SiteFeatureJobTests(AuthorityTests.Server server) => this.server = server;

        // One run of the game on a site with one self-test flag, until a line that starts with `until` is printed.
        Game Play(string until, string home, params string[] arguments) =>
            Game.Play(new[] { "-authority", server.Url }.Concat(arguments).ToArray(),
                line => line.StartsWith("SelfTest PASS: " + until) || line.StartsWith("Error: SelfTest FAIL: " + until), 240, home);

        static void Passed(Game run, params string[] checks)
        {
            foreach (var check in checks)
                Assert.True(run.Passed(check), "no pass of \"" + check + "\" in:\n" + string.Join("\n", run.Lines
                    .Select(l => l.line).Where(l => l.StartsWith("SelfTest PASS") || l.StartsWith("Error: SelfTest FAIL"))));
        }

        [Fact]
        public void Decorate_places_a_picnic_table_that_the_authority_keeps_in_its_hex()
        {
            // O (decorate mode), the catalogue's picnic table in hand, a click in the field.
            var run = Play("decor stack: the picnic table is placed", null, "-site", "pacific-flight", "-selfTest", "-decorStackTest");
            Passed(run, "decor stack: the picnic table is placed in hex");
        }

        [Fact]
        public void A_dog_adopted_joins_the_world_and_the_Dogs_button_counts_it()
        {
            var run = Play("after Koa's adoption", null, "-site", "pacific-flight", "-selfTest", "-dogListTest");
            Passed(run, "with Dog Owner (God Mode) the Dogs button shows", "Koa the beagle can be adopted",
                "after Koa's adoption the button says \"1/");
        }

        [Fact]
        public void The_statistics_start_the_projects_history_and_draw_its_charts()
        {
            var run = Play("the Overview draws both charts", null, "-site", "pacific-flight", "-selfTest", "-graphsTest");
            Passed(run, "project history starts (ok)", "the Overview draws both charts after the first open");
        }

        [Fact]
        public void A_time_lapse_camera_placed_from_Photo_Mode_saves_its_first_frame()
        {
            var run = Play("desktop: Confirm says", null, "-site", "pacific-flight", "-selfTest", "-photoModeTest", "-photoMode");
            Passed(run, "desktop: Time-lapse asks for a position (placing)", "desktop: Confirm says \"Camera is set.\"");
            const string saved = "TimelapseRecorder: saved first frame ";
            var frame = run.Lines.Select(l => l.line).LastOrDefault(l => l.StartsWith(saved));
            Assert.NotNull(frame);
            Assert.True(File.Exists(frame.Substring(frame.IndexOf(" -> ", StringComparison.Ordinal) + 4)), frame);
        }

        [Fact]
        public void Then_and_now_keeps_the_first_arrivals_photo_and_opens_on_a_later_one()
        {
            var home = Game.NewFolder("home");
            var run = Play("the view opens on \"then\"", home, "-selfTest", "-thenNowTest", "-thenNow", "on");
            Passed(run, "the first arrival saved first.jpg and photo.json", "no view opens at the first arrival",
                "the view opens after a later arrival's landing", "the view opens on \"then\"");
            Assert.True(File.Exists(Path.Combine(home, "unity3d", "Torlavex", "Torlavex", "then-now", "pacific-flight", "first.jpg")));
        }

        [Fact]
        public void The_backyard_tutorial_restarts_at_step_one_and_a_selected_start_hex_ends_the_step()
        {
            var run = Play("selecting the start hex ends step 1", null, "-site", "backyard", "-selfTest", "-tutorialPlayTest");
            Passed(run, "Restart gives step 1", "Aunty's card shows in the tutorial world", "selecting the start hex ends step 1");
        }
    }
}
