using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace Torlavex.Tests
{
    // What the game gets from its engine and its start, as a player meets it through Player against the
    // authority stand-in: Photo Mode saves a picture, a start cut off mid-load is caught by the next start,
    // and the music plays its list through, each track for the length of its clip. Each run keeps its
    // per-user folder under a folder of its own (XDG_CONFIG_HOME, which Unity's Linux player reads).
    public sealed class EngineStartTests : IClassFixture<AuthorityTests.Server>
    {
        readonly AuthorityTests.Server server;

        public EngineStartTests(AuthorityTests.Server server) => this.server = server;

        // The tests that run the game in this process keep its per-user folder in a folder of this run,
        // not in the user's home.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void KeepTheUserFolderApart() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder("home"));

        static string NewFolder(string what) => Game.NewFolder(what);

        // Runs the game until `until` holds after a line of its output, it exits, or the time is up, then
        // ends it; returns each line with the seconds since the start.
        List<(double at, string line)> Play(string home, Func<string, bool> until, int seconds, string assets, params string[] arguments) =>
            Game.Play(new[] { "-authority", server.Url }.Concat(arguments).ToArray(), until, seconds, home,
                assets == null ? null : new Dictionary<string, string> { ["TORLAVEX_ASSETS"] = assets }).Lines;

        [Fact]
        public void Photo_mode_saves_the_picture_that_Enter_takes()
        {
            var captures = NewFolder("photos");
            var lines = Play(NewFolder("home"), line => line.Contains("Enter takes a photo"), 300, null,
                "-selfTest", "-photoModeTest", "-photoMode", "-selfTestCaptures", captures);
            Assert.Contains(lines, l => l.line.StartsWith("SelfTest PASS: desktop: Enter takes a photo"));
            Assert.NotEmpty(Directory.GetFiles(captures, "*.jpg", SearchOption.AllDirectories));
        }

        [Fact]
        public void A_start_cut_off_while_loading_makes_the_next_start_a_safe_one()
        {
            var home = NewFolder("home");
            var marker = Path.Combine(home, "unity3d", "Torlavex", "Torlavex", LoadMarker.FileName);
            Play(home, _ => File.Exists(marker), 120, null);
            Assert.True(File.Exists(marker), "the first start marks its load");
            var lines = Play(home, line => line.StartsWith("Safe start: pacific-flight"), 120, null);
            Assert.Contains(lines, l => l.line == "Safe start: pacific-flight did not finish loading last time; the start builds it without its world.");
        }

        [Fact]
        public void A_second_start_finds_the_world_cache_the_first_one_wrote_and_the_cache_bench_times_it()
        {
            var home = NewFolder("home");
            var first = Play(home, line => line.StartsWith("World cache: saved revision"), 180, null);
            Assert.Contains(first, l => l.line.StartsWith("World cache: saved revision"));
            var second = Play(home, line => line.StartsWith("World cache: loaded"), 120, null);
            Assert.Contains(second, l => l.line.StartsWith("World cache: loaded"));
            // -worldCacheBench newest (job 67) times a load and a save of the cache this device wrote last.
            var bench = Game.Play(new[] { "-worldCacheBench", "newest", "-worldCacheBenchRounds", "1" }, seconds: 60, home: home);
            Assert.Equal(0, bench.ExitCode);
            Assert.Contains(bench.Lines, l => l.line.StartsWith("World cache bench: median of 1:"));
        }

        [Fact]
        public void The_music_plays_each_track_of_its_list_for_its_clips_length()
        {
            // The game's own assets, with a music list of three silent three-second clips.
            var assets = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Game.Player), "..", "..", "..", "..", "Assets"));
            var copy = Path.Combine(NewFolder("assets"), "Assets");
            var music = Path.Combine(copy, "Resources", "Music");
            Directory.CreateDirectory(music);
            Directory.CreateSymbolicLink(Path.Combine(copy, "StreamingAssets"), Path.Combine(assets, "StreamingAssets"));
            foreach (var entry in Directory.GetFileSystemEntries(Path.Combine(assets, "Resources")).Where(e => Path.GetFileName(e) != "Music"))
                File.CreateSymbolicLink(Path.Combine(copy, "Resources", Path.GetFileName(entry)), entry);
            const int rate = 8000, seconds = 3;
            foreach (var clip in new[] { "one", "two", "three" })
            {
                using var wave = new BinaryWriter(File.Create(Path.Combine(music, clip + ".wav")));
                wave.Write(Encoding.ASCII.GetBytes("RIFF")); wave.Write(36 + rate * seconds * 2); wave.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                wave.Write(16); wave.Write((short)1); wave.Write((short)1); wave.Write(rate); wave.Write(rate * 2); wave.Write((short)2); wave.Write((short)16);
                wave.Write(Encoding.ASCII.GetBytes("data")); wave.Write(rate * seconds * 2); wave.Write(new byte[rate * seconds * 2]);
            }
            File.WriteAllText(Path.Combine(music, "music.json"),
                "{\"groups\":[{\"id\":\"day\",\"from\":0,\"tracks\":[{\"clip\":\"one\"},{\"clip\":\"two\"},{\"clip\":\"three\"}]}]}");

            var started = 0;
            var plays = Play(NewFolder("home"), line => line.StartsWith("Music: day plays ") && ++started == 4, 120, copy)
                .Where(l => l.line.StartsWith("Music: day plays ")).ToList();
            Assert.Equal(4, plays.Count);
            Assert.Equal(3, plays.Take(3).Select(p => p.line.Split(' ')[3]).Distinct().Count());
            for (var i = 1; i < plays.Count; i++)
                Assert.True(plays[i].at - plays[i - 1].at > seconds - 0.5, $"{plays[i - 1].line} lasted {plays[i].at - plays[i - 1].at:0.0} s");
        }
    }
}
