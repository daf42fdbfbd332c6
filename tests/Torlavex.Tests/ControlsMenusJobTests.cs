using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using Xunit;
using EyeLevel = Torlavex.CameraControl.EyeLevel;

namespace Torlavex.Tests
{
    // The controls and the menus as a player meets them: Player against the authority stand-in, driven by the
    // game's own self-test harness (-selfTest -<flag>) with injected wheel, mouse, keys and touches; each test reads
    // the checks that state the job's result, and its run ends once the last of them is logged. Then the feedback
    // outbox, which the Give feedback form sends through, in-process with the game's own client.
    [Collection(Game.InProcess)]
    public sealed class ControlsMenusJobTests : IClassFixture<AuthorityTests.Server>
    {
        readonly AuthorityTests.Server server;

        public ControlsMenusJobTests(AuthorityTests.Server server) => this.server = server;

        // Runs the self-test with its flags until the check that starts with `last` is logged (passed or failed).
        Game Play(string last, params string[] arguments) =>
            Game.SelfTest(last, new[] { "-authority", server.Url, "-selfTest" }.Concat(arguments).ToArray());


        [Fact]
        public void The_wheel_the_drag_and_W_move_the_site_camera()
        {
            var run = Play("the wheel zooms back out from eye level", "-eyeLevelTest");
            run.AssertPassed("the wheel zooms down to eye level", "at eye level a middle drag turns the view in place",
                "at eye level W runs at", "the wheel zooms back out from eye level");
        }

        // The orbit places the eye at the pitch the player tilted to, down to the look-up floor: close in
        // (distance 8.83, ground weight 0.5) the view may look up as far as LookUpPitch, and far out
        // (40 m) the eye is held at the 0.28 rad floor above the target.
        [Fact]
        public void Close_in_the_view_tilts_up_to_the_look_up_floor_and_far_out_it_stays_above_the_floor()
        {
            Assert.Equal(EyeLevel.LookUpPitch, EyeLevel.OrbitPitch(EyeLevel.LookUpPitch, 8.83f), 3);
            Assert.Equal(0.28f, EyeLevel.OrbitPitch(0f, 40f), 3);
        }

        [Fact]
        public void Two_fingers_pan_and_the_edge_band_tilts_on_a_phone()
        {
            var run = Play("phone: the right edge tilts up", "-touchCameraTest", "-touchLayout", "phone");
            run.AssertPassed("phone: two fingers drawn down pan straight forward and do not tilt", "phone: two fingers drawn up pan back",
                "phone: the right edge tilts up to the sky");
        }

        // A tap still selects its hex when the frames are slow or the update stalls, and is not read as a long press.
        [Fact]
        public void Taps_on_slow_frames_select_the_tapped_hex_without_a_long_press()
        {
            var run = Play("slow-update taps:", "-touchSlowFrameTest");
            run.AssertPassed("slow-frame taps: 5 taps of 80 ms inside 250 ms frames each selected the tapped hex",
                "slow-update taps: 3 taps of 80 ms behind a 700 ms stall before LateUpdate each selected the tapped hex, with no long press");
        }

        [Fact]
        public void Question_mark_opens_and_closes_the_shortcut_sheet()
        {
            var run = Play("? again closes it", "-shortcutTest");
            run.AssertPassed("? opens the shortcut sheet", "? again closes it");
        }

        [Fact]
        public void Settings_opens_with_the_controls_choice()
        {
            var run = Play("the Settings dialog has the Controls row", "-trackpadTest");
            run.AssertPassed("the Settings dialog has the Controls row and its two choices");
        }

        // Settings ▸ Controls: until the player chooses, the game follows the device it detects and says so once; the
        // choice made in Settings holds against detection and is kept in the device preferences for the next start.
        [Fact]
        public void The_controls_chosen_in_Settings_hold_against_detection_and_are_kept_for_the_next_start()
        {
            var folder = Game.NewFolder("prefs");
            DevicePrefs.UseFolderForTests(folder);
            ControlScheme.ForgetForTest();
            try
            {
                Assert.False(ControlScheme.Trackpad);
                Assert.True(ControlScheme.Detected(true));
                Assert.True(ControlScheme.Trackpad);
                Assert.Equal(ControlScheme.NoteTrackpad, ControlScheme.TakeNote());
                Assert.Null(ControlScheme.TakeNote());

                ControlScheme.Choose(false);
                Assert.False(ControlScheme.Detected(true));
                Assert.False(ControlScheme.Trackpad);

                DevicePrefs.UseFolderForTests(folder);
                ControlScheme.ForgetForTest();
                Assert.True(ControlScheme.ChoiceFixed);
                Assert.False(ControlScheme.Trackpad);
            }
            finally
            {
                DevicePrefs.UseFolderForTests(null);
                ControlScheme.ForgetForTest();
            }
        }

        // The outbox keeps a package the server can't be reached for, and the next send delivers it through the
        // connected world's feedback route and files it as sent with the server's id; one the server refuses stays
        // on the disk and out of the retries.
        [Fact]
        public void A_feedback_package_that_cannot_reach_its_server_waits_and_goes_on_the_next_send()
        {
            EngineLoop.Boot(null, typeof(WorldSession).Assembly);
            var config = new AuthorityConfig { BaseUrl = server.Url, SiteId = "pacific-flight" };
            var site = SiteData.LoadProject("pacific-flight");
            var session = new WorldSession(new AuthorityClient(config), "pacific-flight", site.WorldSiteDataSha256, "pac-flight-272");
            FeedbackOutbox.FolderOverride = Game.NewFolder("feedback");
            try
            {
                var started = session.StartAsync();
                Until(() => started.IsCompleted && (started.IsFaulted || session.World != null || session.FatalError != null));
                Assert.NotNull(session.World);

                Directory.CreateDirectory(FeedbackOutbox.PendingFolder);
                var package = Path.Combine(FeedbackOutbox.PendingFolder, "feedback-test.tar.gz");
                File.WriteAllBytes(package, new byte[] { 0x1f, 0x8b, 8, 0, 0, 0, 0, 0, 0, 3, 3, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
                FeedbackOutbox.RecordPending(package, server.Url, "pacific-flight", "test");

                var away = Send(() => FeedbackOutbox.SendAsync(DeadServer(), null, package, CancellationToken.None));
                Assert.False(away.Sent);
                Assert.True(away.Retry, away.Problem);
                Assert.True(File.Exists(package) && FeedbackOutbox.Retryable(package));
                Assert.Contains(package, FeedbackOutbox.Pending(server.Url));

                var sent = Send(() => FeedbackOutbox.SendAsync(server.Url, session.Client, package, CancellationToken.None));
                Assert.True(sent.Sent, sent.Problem);
                Assert.False(File.Exists(package));
                var record = JObject.Parse(File.ReadAllText(Path.Combine(FeedbackOutbox.SentFolder, "feedback-test.tar.gz.json")));
                Assert.Equal(sent.Id, (string)record["id"]);
                Assert.Equal(2, (int)record["attempts"]);
                Assert.Empty(FeedbackOutbox.Pending(server.Url));

                // A package the server refuses (too large) stays on the disk but is never sent again.
                var refused = Path.Combine(FeedbackOutbox.PendingFolder, "feedback-large.tar.gz");
                File.Copy(Path.Combine(FeedbackOutbox.SentFolder, "feedback-test.tar.gz"), refused);
                FeedbackOutbox.RecordPending(refused, server.Url, "pacific-flight", "large");
                var no = Send(() => FeedbackOutbox.SendAsync(server.Url, (bytes, seconds, cancel) =>
                    Task.FromException<JObject>(new AuthorityException("The package is too large.", false, 413)), refused, CancellationToken.None, "Feedback", null));
                Assert.False(no.Sent || no.Retry);
                Assert.True(File.Exists(refused));
                Assert.False(FeedbackOutbox.Retryable(refused));
            }
            finally
            {
                FeedbackOutbox.FolderOverride = null;
                session.Dispose();
                EngineLoop.Reset();
            }
        }

        static FeedbackOutbox.SendResult Send(Func<Task<FeedbackOutbox.SendResult>> send)
        {
            var task = send();
            Until(() => task.IsCompleted);
            return task.Result;
        }

        // A loopback port that nothing listens on.
        static string DeadServer()
        {
            var url = Game.FreeUrl();
            return url;
        }

        static void Until(Func<bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out.");
                EngineLoop.Step();
                Thread.Sleep(5);
            }
        }

        // The Music switch pauses the track heard; on again, the same track goes on from where it was.
        [Fact]
        public void The_Music_switch_on_again_resumes_the_track_it_paused()
        {
            var run = Play("the Music switch on again resumes the morning track", "-musicTest");
            run.AssertPassed("the Music switch fades the music out", "the Music switch on again resumes the morning track");
        }
    }
}
