using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Torlavex.Tests
{
    // The start as a player runs it: Player (the scene's camera and SiteBootstrap, the frame loop) with the
    // game's own load benchmark, which checks that the site is shown with its world and quits, against the
    // authority stand-in.
    public sealed class StartTests : IClassFixture<AuthorityTests.Server>
    {
        readonly AuthorityTests.Server server;

        public StartTests(AuthorityTests.Server server) => this.server = server;

        [Fact]
        public void The_game_starts_on_a_site_gets_its_world_from_the_authority_and_quits_cleanly()
        {
            string output = Path.Combine(Path.GetTempPath(), "torlavex-start-" + Guid.NewGuid().ToString("N"));
            string player = typeof(StartTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Player").Value;
            using var game = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                { ArgumentList = { player, "-authority", server.Url, "-site", "pacific-flight", "-loadBenchmark", output }, UseShellExecute = false, Environment = { ["XDG_CONFIG_HOME"] = output } });
            if (!game.WaitForExit(180_000)) game.Kill(true);
            Assert.Equal(0, game.ExitCode);
            // The benchmark's own site check ends the run with code 4 when no world arrived or the site is not shown.
            Assert.True(File.Exists(Path.Combine(output, "loadbench.json")));
        }
    }
}
