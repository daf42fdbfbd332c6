using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using Xunit;
using static Torlavex.Tests.Sessions;

namespace Torlavex.Tests
{
    // The game's own client (AuthorityClient, WorldSession) against the world authority stand-in,
    // started as a process on a free loopback port; the session opens as SiteBootstrap's
    // CreateSessionAndLoop opens it, and the stand-in judges actions with the game's rules.
    [Collection(Game.InProcess)]
    public sealed class AuthorityTests : IClassFixture<AuthorityTests.Server>, IDisposable
    {
        const string Site = "pacific-flight";
        readonly WorldSession session;

        public AuthorityTests(Server server)
        {
            EngineLoop.Boot(null, typeof(WorldSession).Assembly);
            var site = SiteData.LoadProject(Site);
            var config = new AuthorityConfig { BaseUrl = server.Url, SiteId = Site };
            // A sync store is attached only when the launch arguments enable it.
            session = new WorldSession(new AuthorityClient(config, WorldSyncStore.EnabledByLaunchArguments() ? new WorldSyncStore() : null),
                Site, site.WorldSiteDataSha256, "pac-flight-272");
            var started = session.StartAsync();
            Until(() => started.IsCompleted && (started.IsFaulted || session.World != null || session.FatalError != null));
            Assert.Null(started.Exception);
            Assert.Null(session.FatalError);
        }

        public void Dispose()
        {
            session.Dispose();
            EngineLoop.Reset();
        }

        [Fact]
        public void A_plant_on_a_plantable_cell_is_accepted_and_comes_back_in_the_world()
        {
            const string cell = "8d5d101856ac43f";
            Assert.Equal(Site, (string)session.World["siteId"]);
            long before = (long)session.World["revision"];
            var (accepted, reason) = Plant(cell);
            Assert.True(accepted, reason);
            Until(() => (long)session.World["revision"] > before);
            // The hex or its groundCovers may be missing; an empty array then makes the Contains
            // check fail with its message.
            var covers = WorldCells.Hex(session.World, cell)?["plants"]?["groundCovers"] as JArray;
            Assert.Contains(covers ?? new JArray(), plant => (string)plant["species"] == "pili");
        }

        [Fact]
        public void A_plant_on_a_cell_the_site_marks_unplantable_is_refused_with_the_rules_reason()
        {
            long before = (long)session.World["revision"];
            foreach (var cell in new[] { "8d5d101856a127f", "8d5d101856ac7bf" })
                Assert.Equal((false, "not-plantable"), Plant(cell));
            // Refusals leave the last result revision at the revision read before the plants.
            Assert.Equal(before, session.LastResultRevision);
        }

        // Submits a plant of pili (a ground cover of the site) and runs frames until it is resolved.
        (bool, string) Plant(string cell) =>
            Sessions.Submit(session, new JObject { ["type"] = "plant", ["cell"] = cell, ["species"] = "pili", ["placement"] = "random" });

        // The stand-in (built with the tests) on a free port of this machine, keeping its files in a
        // folder of its own under the temp dir, or in the folder given.
        public sealed class Server : IDisposable
        {
            public readonly string Url, Data;
            readonly Process process;
            readonly bool ownsData;

            public Server() : this(null) { }

            internal Server(string data)
            {
                // The data folder and its -outbox sibling are deleted on Dispose only when this
                // Server created the folder itself.
                ownsData = data == null;
                Data = data ?? Directory.CreateTempSubdirectory("torlavex-authority-test-").FullName;
                Url = Game.FreeUrl();
                string dll = typeof(Server).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AuthorityServer").Value;
                // Output is redirected and read asynchronously so the child is never blocked
                // writing to a full pipe.
                process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                    { ArgumentList = { dll, "--urls", Url, "--data", Data }, UseShellExecute = false, RedirectStandardOutput = true });
                process.BeginOutputReadLine();
                using var http = new HttpClient();
                // Polls /health every 100 ms for up to 30 s, stopping early if the process exits.
                for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline && !process.HasExited; Thread.Sleep(100))
                {
                    // Until the server listens, the failed request surfaces from Result as an
                    // AggregateException, which is ignored and retried.
                    try { if (http.GetAsync(Url + "/health").Result.IsSuccessStatusCode) return; }
                    catch (AggregateException) { }
                }
                // On timeout or early exit, the process is killed and the data cleaned up before
                // the throw.
                Dispose();
                throw new TimeoutException("The world authority stand-in did not answer at " + Url);
            }

            public void Dispose()
            {
                // Kill(true) also ends the process's child processes.
                if (!process.HasExited) process.Kill(true);
                process.WaitForExit();
                process.Dispose();
                if (ownsData)
                {
                    // Deletion is best effort: an IOException is ignored.
                    try { Directory.Delete(Data, true); } catch (IOException) { }
                    try { Directory.Delete(Data + "-outbox", true); } catch (IOException) { }
                }
            }
        }
    }
}
