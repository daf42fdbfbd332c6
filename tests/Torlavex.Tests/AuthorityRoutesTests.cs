using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using Xunit;
using static Torlavex.Tests.Sessions;

namespace Torlavex.Tests
{
    // The world authority stand-in's replies and routes through the game's own client (AuthorityClient,
    // WorldSession) and the game's readers of those replies, against one stand-in process with its own
    // --data folder (the session opens as in AuthorityTests).
    [Collection(Game.InProcess)]
    public sealed class AuthorityRoutesTests : IClassFixture<AuthorityTests.Server>, IDisposable
    {
        const string Site = "pacific-flight";
        readonly AuthorityTests.Server server;
        /// <summary>
        /// Loaded for each test instance; its species list, start maps, project id and world data
        /// hash feed both the assertions and Open's default site.
        /// </summary>
        readonly SiteData site = SiteData.LoadProject(Site);
        readonly WorldSession session;

        public AuthorityRoutesTests(AuthorityTests.Server server)
        {
            this.server = server;
            // The loop is booted on the WorldSession assembly before the session opens, and
            // Dispose resets it after the session is disposed, so each test starts on a fresh
            // loop.
            EngineLoop.Boot(null, typeof(WorldSession).Assembly);
            session = Open(server.Url);
        }

        public void Dispose()
        {
            session.Dispose();
            EngineLoop.Reset();
        }

        [Fact]
        public void A_world_reply_carries_the_dev_capabilities_a_progression_record_the_pouch_and_the_edit_revision()
        {
            Assert.True((bool)session.Capabilities["debug"]);
            Assert.True((int)session.Capabilities["longPoll"] >= 1);
            JObject progression = null;
            // The progression record comes through a listener callback rather than the opening
            // reply, so the test waits until the callback has stored it.
            session.ListenForProgression(reply => progression = reply);
            Until(() => progression != null);
            var record = ProgressionRecord.FromJson(progression);
            Assert.True(record.On);
            Assert.Equal(GameplayConfig.DefaultConfigSha256, record.ConfigSha256);
            var species = site.species.ToDictionary(entry => entry.id);
            // Pouch slots with no species are skipped; every remaining id must be one of the
            // site's species, and at least one must be a non-ground-cover species.
            var pouch = ((JArray)session.World["seedBank"]["pouch"]).OfType<JObject>().Select(slot => (string)slot["species"]).Where(id => id != null).ToList();
            Assert.NotEmpty(pouch);
            Assert.All(pouch, id => Assert.Contains(id, species.Keys));
            Assert.Contains(pouch, id => !species[id].isGroundCover);
            // The start map is open exactly when the site defines start maps.
            Assert.Equal(site.startMaps.Count > 0, session.StartMapOpen);

            // An accepted plant raises the edit revision, and after that the start map is closed.
            long edits = session.EditRevision;
            Assert.Equal((true, null), Plant("8d5d101856ac47f"));
            Until(() => session.EditRevision > edits);
            Assert.False(session.StartMapOpen);
        }

        [Fact]
        public void A_held_snapshot_answers_as_soon_as_an_action_changes_the_world()
        {
            long before = (long)session.World["revision"];
            // A long poll held for up to 25 s; the plant below should release it at once with a
            // newer revision.
            var held = session.Client.GetSnapshotAsync(CancellationToken.None, waitMs: 25000);
            var watch = Stopwatch.StartNew();
            Assert.Equal((true, null), Plant("8d5d101856ac4bf"));
            Until(() => held.IsCompleted);
            // The 20 s bound sits below the 25 s hold, so finishing inside it shows the action
            // woke the poll rather than its timeout.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "The held snapshot waited out its time.");
            Assert.True((long)held.Result["world"]["revision"] > before);
        }

        [Fact]
        public void Project_history_samples_each_accepted_change_in_the_columns_the_graphs_read()
        {
            // Starting project-scope history echoes the site id and this client's user id.
            var started = Wait(session.Client.RequestAsync("POST", "history/start", new JObject { ["scope"] = "project" }, CancellationToken.None));
            Assert.Equal(Site, (string)started["siteId"]);
            Assert.Equal(session.Client.UserId, (string)started["userId"]);
            Assert.Equal((true, null), Plant("8d5d101856ac4ff"));
            var metrics = new System.Collections.Generic.List<string> { "playerPlanted", "groundCover:native" };
            // Asks for the two metrics as columns with tiered steps and at most 500 points, the
            // form the graphs read.
            var reply = Wait(session.Client.RequestAsync("GET", "history", null, CancellationToken.None,
                "scope=project&metrics=" + string.Join(",", metrics) + "&maxPoints=500&format=columns&steps=tiered"));
            // Merged into an empty cache (null) over the whole range, as the graphs build their
            // first view.
            var view = HistoryCache.Merge(null, reply, "project", "project", HistoryCache.Range.All, metrics, null);
            var planted = view.Series.Single(series => series.Id == "playerPlanted");
            Assert.True(planted.Count >= 2);
            // Counts ground covers over every cell of the current world; the last playerPlanted
            // sample must equal that total.
            int plants = WorldCells.ToJson(session.World).Properties().Sum(cell => (cell.Value["plants"]?["groundCovers"] as JArray)?.Count ?? 0);
            Assert.Equal(plants, planted.Value[^1]);
            // Sorted ordinally so the check does not depend on the order the reply lists the
            // series.
            Assert.Equal(new[] { "groundCover:native", "playerPlanted" }, view.Series.Select(series => series.Id).OrderBy(id => id, StringComparer.Ordinal));
        }

        [Fact]
        public void Offline_commands_replay_in_their_order_through_the_rules()
        {
            // Each command wraps a plant of pili with a fresh action id and a zero time offset.
            JObject Command(string cell) => new JObject
            {
                ["action"] = new JObject { ["id"] = Guid.NewGuid().ToString(), ["type"] = "plant", ["cell"] = cell, ["species"] = "pili", ["placement"] = "random" },
                ["offsetMs"] = 0,
            };
            // Sent under the session's current generation. The second cell is one the rules
            // refuse, so results come back in command order: the first accepted, the second
            // refused with not-plantable.
            var body = new JObject
            {
                ["clientId"] = "offline-test", ["generation"] = session.Generation,
                ["commands"] = new JArray(Command("8d5d101856ac53f"), Command("8d5d101856a127f")),
            };
            var reply = Wait(session.Client.PostOfflineAsync(body, CancellationToken.None));
            var results = ((JArray)reply["results"]).Select(result => ((bool)result["accepted"], (string)result["reason"])).ToList();
            Assert.Equal(new[] { (true, (string)null), (false, "not-plantable") }, results);
            Assert.True((bool)reply["replay"]["exact"]);

            // A generation one above the world's is refused with 409 world-replaced.
            body["generation"] = session.Generation + 1;
            var replaced = Assert.ThrowsAny<Exception>(() => Wait(session.Client.PostOfflineAsync(body, CancellationToken.None)));
            // Waiting on the task may wrap the refusal in an AggregateException, so the base
            // exception is unwrapped before its type is checked.
            var refusal = Assert.IsType<AuthorityException>(replaced is AggregateException all ? all.GetBaseException() : replaced);
            Assert.Equal((409, "world-replaced"), (refusal.Status, (string)refusal.Reply["code"]));
        }

        [Fact]
        public void Start_over_seeds_the_world_anew_under_a_higher_generation_and_answers_its_request_again()
        {
            // A plant made first gives start-over something to remove.
            Assert.Equal((true, null), Plant("8d5d101856ac57f"));
            long generation = session.Generation;
            // The same request id is sent again below, and that second call is answered as a
            // replay of the first rather than as a second start-over.
            var result = Wait(session.Client.StartOverAsync(Site, CancellationToken.None, "start-over-test"));
            Assert.Equal(StartOverResult.Kind.Done, result.Outcome);
            Assert.True(result.Generation > generation);
            // Start-over writes a backup of the old world under backups, named by its id.
            Assert.True(File.Exists(Path.Combine(server.Data, "backups", result.BackupId + ".json")));
            Assert.True(Wait(session.Client.StartOverAsync(Site, CancellationToken.None, "start-over-test")).Replayed);
            // Refreshing pulls the new generation into the session, which still holds the old one
            // until then.
            Wait(session.RefreshAsync());
            Assert.Equal(result.Generation, session.Generation);
            // The site's own seeded world again: the pili planted before is gone.
            Assert.Null(WorldCells.Hex(session.World, "8d5d101856ac57f")?["plants"]?["groundCovers"]);
        }

        [Fact]
        public void The_dev_routes_answer_what_their_readers_take()
        {
            // The datafile is written to the outbox folder beside the data folder, which the
            // fixture's Server deletes when it owns the data.
            var client = session.Client;
            // Saved as the Dev panel saves it, and read back as it loads it.
            string saved = DatafileLibrary.Write(Path.Combine(server.Data + "-outbox", "datafiles"),
                Wait(client.RequestAsync("GET", "datafile", null, CancellationToken.None)), "test", Site, site.name);
            var datafile = DatafileLibrary.Load(saved);
            var snapshot = Wait(session.RefreshAsync());
            // The import payload is built from the loaded datafile and the current snapshot under
            // a fresh request id; loading backs up the world and must raise its revision.
            var loaded = Wait(client.RequestAsync("POST", "datafile", DatafileRepairReport.ImportPayload(datafile, snapshot, Guid.NewGuid().ToString(), false), CancellationToken.None));
            Assert.True(File.Exists(Path.Combine(server.Data, "backups", (string)loaded["backupId"] + ".json")));
            Assert.True((long)loaded["world"]["revision"] > (long)snapshot["world"]["revision"]);

            // Resetting project history also reports a backup id.
            var reset = Wait(client.RequestAsync("POST", "debug/reset", new JObject { ["target"] = "project-history", ["requestId"] = Guid.NewGuid().ToString() }, CancellationToken.None));
            Assert.Equal("project-history", (string)reset["target"]);
            Assert.False(string.IsNullOrEmpty((string)reset["backupId"]));

            byte[] config = GameplayConfig.DefaultConfigBytes;
            // Lowercase hex SHA-256 of the default config bytes; the PUT must answer this hash,
            // and the listing must show the config as readable.
            string sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(config)).ToLowerInvariant();
            Assert.Equal(sha, (string)Wait(client.PutBytesAsync("gameplay-configs", config, "application/json", CancellationToken.None))["sha256"]);
            var configs = Wait(client.GetAccountRouteAsync("gameplay-configs", CancellationToken.None));
            Assert.Contains(((JArray)configs["configs"]).OfType<JObject>(), listed => (string)listed["sha256"] == sha && (bool)listed["readable"]);

            // The graphics map for this client's namespace must list tests and refuse none.
            var map = Wait(client.PostGraphicsMapAsync(GraphicsTests.MapNamespaceFor(client.WorldNamespace), Site, CancellationToken.None));
            Assert.NotEmpty(GraphicsTests.Parse(map["tests"]));
            Assert.Null(GraphicsTests.RefusedText(map["refused"]));
        }

        [Fact]
        public void An_error_report_and_a_feedback_package_land_in_the_stand_ins_folder()
        {
            var client = session.Client;
            // The error report lands as a file under dev/errors that contains the message.
            Wait(client.PostAccountJsonAsync(ErrorReport.Route, new JObject { ["kind"] = "unity-error", ["message"] = "from the test" }, CancellationToken.None));
            Assert.Contains(Directory.GetFiles(Path.Combine(server.Data, "dev", "errors")), file => File.ReadAllText(file).Contains("from the test"));

            // The parent-relative path resolves to the sibling folder named after the data folder
            // with -outbox, the same folder the Server deletes.
            string pending = Path.Combine(server.Data, "..", Path.GetFileName(server.Data) + "-outbox", "pending");
            Directory.CreateDirectory(pending);
            string package = Path.Combine(pending, "feedback-test.tar.gz");
            // A valid gzip of three bytes stands as the package.
            using (var gzip = new GZipStream(File.Create(package), CompressionLevel.Fastest)) gzip.Write(new byte[] { 1, 2, 3 });
            byte[] sent = File.ReadAllBytes(package);
            var result = Wait(FeedbackOutbox.SendAsync(client, package, CancellationToken.None));
            Assert.True(result.Sent, result.Problem);
            Assert.Equal(sent, File.ReadAllBytes(Path.Combine(server.Data, "feedback", result.Id + ".gz")));
            Assert.Equal(Path.Combine(server.Data, "feedback"), (string)Wait(client.GetAccountRouteAsync("feedback", CancellationToken.None))["folder"]);
        }

        [Fact]
        public void A_stand_in_restarted_on_its_folder_lists_its_worlds_and_refuses_to_guess_between_owners()
        {
            // A second owner: another player's world in another namespace.
            using (var other = Open(server.Url, "unity/second", "second-owner")) { }
            using var restarted = new AuthorityTests.Server(server.Data);
            // A client with no namespace and no reattach owner, so it has to choose among the
            // saved worlds by itself.
            var client = new AuthorityClient(new AuthorityConfig { BaseUrl = restarted.Url, SiteId = Site }, null);
            var worlds = Wait(client.ListSavedWorldsAsync(CancellationToken.None));
            // Exactly one listed world is in unity/dev, and it carries a positive save time.
            var saved = worlds.OfType<JObject>().Single(world => (string)world["namespace"] == "unity/dev");
            Assert.True((double?)saved["savedAt"] > 0);
            // With two owners' worlds on this folder, ensuring a session is refused, and the
            // client maps that refusal to SavedWorldsHere.
            var refused = Assert.ThrowsAny<Exception>(() => Wait(client.EnsureSessionAsync(CancellationToken.None)));
            var refusal = Assert.IsType<AuthorityException>(refused is AggregateException all ? all.GetBaseException() : refused);
            Assert.Equal(SiteProblem.SavedWorldsHere, AuthorityClient.ProblemFor(refusal.Status, (string)refusal.Reply?["code"]));
        }

        [Fact]
        public void A_project_over_another_sites_map_opens_as_its_own_world_at_its_tutorials_first_step()
        {
            var soldera = SiteData.LoadProject("soldera");
            // The soldera project's site id differs from its project id: it is a project laid over
            // another site's map.
            Assert.NotEqual("soldera", soldera.siteId);
            using var opened = Open(server.Url, "unity/projects", of: soldera);
            // Tutorial.Of may give null, which fails the check rather than throwing.
            Assert.Equal(1, Tutorial.Of(soldera, opened.World)?.Step);
        }

        [Fact]
        public void A_site_with_a_cow_paddock_opens_with_its_cows_standing_in_it()
        {
            var ohia = SiteData.LoadProject("ohia-lani");
            using var opened = Open(server.Url, "unity/cows", of: ohia);
            var cows = ((JArray)opened.World["cows"]).OfType<JObject>().ToList();
            Assert.NotEmpty(cows);
            // Each cow's current hex, taken at the session's server time, must be a cow pasture.
            Assert.All(cows, cow => Assert.Equal("cows", ohia.CellsByIndex[Torlavex.Live.GoatMotion.CurrentHex(cow, opened.ServerNowMs)].pasture));
            // The pacific-flight world the shared session holds has no cows.
            Assert.Null(session.World["cows"]);
        }

        [Fact]
        public void World_sync_moves_by_deltas_and_repairs_a_corrupted_hex_through_the_merkle_walk()
        {
            var sync = session.Client.Sync;
            // Counters read before the plant; the plant must arrive as a delta with no new
            // mismatch.
            var before = sync.Counters;
            Assert.Equal((true, null), Plant("8d5d101856ac43f"));
            Until(() => sync.Counters.Deltas > before.Deltas);
            Assert.Equal(before.Mismatches, sync.Counters.Mismatches);
            // A mapped canopy's hex, which the next planting leaves alone: its root check fails and the repair mends it.
            string canopy = WorldCells.ToJson(session.World).Properties()
                .First(cell => (cell.Value["plants"]?["trees"] as JArray)?.Any(tree => (bool?)tree["preExisting"] == true) == true).Name;
            // CorruptForTest returns the hex it corrupted.
            Assert.Equal(canopy, sync.CorruptForTest(canopy));
            Assert.Equal((true, null), Plant("8d5d101856ac43f"));
            // The next plant brings a root check that fails, so the test waits until a repair has
            // run and no repair is pending; then the mismatch count has risen and the hex is no
            // longer corrupted.
            Until(() => sync.Counters.Repairs > before.Repairs && !sync.NeedsRepair);
            Assert.True(sync.Counters.Mismatches > before.Mismatches);
            Assert.False(sync.CorruptedForTest(canopy));
        }

        WorldSession Open(string url, string worldNamespace = "unity/dev", string owner = null, SiteData of = null)
        {
            // Falls back to the class's pacific-flight site when no project is given.
            of ??= site;
            var config = new AuthorityConfig { BaseUrl = url, SiteId = of.ProjectId, WorldNamespace = worldNamespace, ReattachOwner = owner };
            // Every session opened here gets a sync store, unlike AuthorityTests, where the launch
            // arguments decide.
            var opened = new WorldSession(new AuthorityClient(config, new WorldSyncStore()), of.ProjectId, of.WorldSiteDataSha256, "pac-flight-272");
            var started = opened.StartAsync();
            // Waits until start has finished and either faulted, produced a world or set a fatal
            // error; both failure kinds are then asserted absent.
            Until(() => started.IsCompleted && (started.IsFaulted || opened.World != null || opened.FatalError != null));
            Assert.Null(started.Exception);
            Assert.Null(opened.FatalError);
            return opened;
        }

        // Submits a plant of pili (a ground cover of the site) and runs frames until it is resolved.
        (bool, string) Plant(string cell) =>
            Submit(session, new JObject { ["type"] = "plant", ["cell"] = cell, ["species"] = "pili", ["placement"] = "random" });
    }
}
