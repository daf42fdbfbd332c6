using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Torlavex.Tests
{
    // The game as a player starts it: Player (the scene's camera and SiteBootstrap, the frame loop) as a process
    // with launch arguments, each run with a per-user folder of its own (XDG_CONFIG_HOME, which Unity's Linux
    // player reads). The tests of the jobs read what the run printed, wrote and exited with.
    public sealed class Game
    {
        /// <summary>The collection of the test classes that run the game's code in the test process (its frame loop and
        /// caches are one per process), one class at a time; the classes that only run Player run beside them.</summary>
        public const string InProcess = "in process";

        public static readonly string Player = typeof(Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Player").Value;

        public readonly List<(double at, string line)> Lines = new();
        public int? ExitCode;   // null when the run was ended (by `until` or the time limit)
        public string Log => string.Join("\n", Lines.Select(l => l.line));

        public static string NewFolder(string what)
        {
            var folder = Path.Combine(Path.GetTempPath(), "torlavex-" + what + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Runs the game until it exits, `until` holds after a line of its output, or the time is up.</summary>
        public static Game Play(string[] arguments, Func<string, bool> until = null, int seconds = 240, string home = null,
            IDictionary<string, string> environment = null)
        {
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { Player }.Concat(arguments)) start.ArgumentList.Add(argument);
            start.Environment["XDG_CONFIG_HOME"] = home ?? NewFolder("home");
            // An in-process test may point this process's game at its stand-in; a started game takes only its arguments.
            start.Environment.Remove("TORLAVEX_AUTHORITY");
            foreach (var pair in environment ?? new Dictionary<string, string>()) start.Environment[pair.Key] = pair.Value;
            var run = new Game();
            var clock = Stopwatch.StartNew();
            using var game = Process.Start(start);
            // The game's errors (Debug.LogError, a self-test's FAIL lines) come on standard error.
            game.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (run.Lines) run.Lines.Add((clock.Elapsed.TotalSeconds, e.Data)); };
            game.BeginErrorReadLine();
            using var deadline = new Timer(_ => { try { game.Kill(true); } catch (InvalidOperationException) { } }, null, seconds * 1000, Timeout.Infinite);
            bool stopped = false;
            for (string line; (line = game.StandardOutput.ReadLine()) != null;)
            {
                lock (run.Lines) run.Lines.Add((clock.Elapsed.TotalSeconds, line));
                if (until != null && until(line)) { stopped = true; break; }
            }
            // Its output ends just before it exits: wait for the exit, within the time left.
            if (!stopped && !game.WaitForExit(Math.Max(0, seconds * 1000 - (int)clock.ElapsedMilliseconds))) stopped = true;
            if (!game.HasExited) game.Kill(true);
            game.WaitForExit();
            if (!stopped && clock.Elapsed.TotalSeconds < seconds) run.ExitCode = game.ExitCode;
            return run;
        }

        /// <summary>A loopback address on a free port of this machine: one nothing answers, or one for a server to take.</summary>
        public static string FreeUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try { return $"http://{IPAddress.Loopback}:{((IPEndPoint)probe.LocalEndpoint).Port}"; }
            finally { probe.Stop(); }
        }

        /// <summary>Runs the game's self-test harness until the check that starts with `last` is logged, passed or failed.</summary>
        public static Game SelfTest(string last, string[] arguments, int seconds = 240, string home = null) =>
            Play(arguments, line => line.StartsWith("SelfTest PASS: " + last) || line.StartsWith("Error: SelfTest FAIL: " + last), seconds, home);

        /// <summary>Asserts that each check passed; the message lists the run's checks.</summary>
        public void AssertPassed(params string[] checks)
        {
            foreach (var check in checks)
                Assert.True(Passed(check), "no pass of \"" + check + "\" in:\n" + string.Join("\n",
                    Lines.Select(l => l.line).Where(l => l.StartsWith("SelfTest PASS") || l.StartsWith("Error: SelfTest FAIL"))));
        }

        /// <summary>A self-test run's check that passed, by the start of its text.</summary>
        public bool Passed(string check) => Lines.Any(l => l.line.StartsWith("SelfTest PASS: " + check));

        public bool Failed(string check) => Lines.Any(l => l.line.StartsWith("Error: SelfTest FAIL: " + check));
    }
}
