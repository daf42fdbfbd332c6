using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Packs;
using Torlavex.World;
using UnityEngine;
using Xunit;
using static Torlavex.Tests.Sessions;

namespace Torlavex.Tests
{
    // The content packs of the shipped catalog (Torlavex/Generated/packs/catalog.json) fetched by the
    // game's own PackTravel and PackFetcher from the pack host of the authority stand-in, which
    // auth-config names.
    [Collection(Game.InProcess)]
    public sealed class PackTests : IClassFixture<AuthorityTests.Server>, IDisposable
    {
        /// <summary>
        /// One site id shared by the config, the travels and the cleanup in Dispose.
        /// </summary>
        const string Site = "pacific-flight";
        readonly AuthorityTests.Server server;
        readonly AuthorityConfig config;

        public PackTests(AuthorityTests.Server server)
        {
            this.server = server;
            config = new AuthorityConfig { BaseUrl = server.Url, SiteId = Site };
            // Until steps this frame loop while a test waits, so it is booted here with the
            // assembly that holds PackTravel.
            EngineLoop.Boot(null, typeof(PackTravel).Assembly);
            // The 404 tests swap the catalog through PackAssets.Use, so each test begins from
            // reset pack state.
            PackAssets.Reset();
            PackPrefetch.Reset();
            // An empty pack cache: this process's folder under the stand-in's persistent data path.
            var cache = PackCache.Folder(PackAssets.PlatformName);
            // With the cache removed, the first travel has to download, which the Received > 0
            // check relies on.
            if (Directory.Exists(cache)) Directory.Delete(cache, true);
        }

        public void Dispose()
        {
            // Forgetting the site keeps the next test's travel from meeting this one, and clearing
            // Problem drops the handler that captured this test's locals.
            PackTravel.Forget(Site);
            PackTravel.Problem = null;
            PackAssets.Reset();
            EngineLoop.Reset();
        }

        [Fact]
        public void A_travel_downloads_the_sites_packs_checks_and_keeps_them_and_the_next_travel_uses_the_cache()
        {
            var catalog = PackAssets.Catalog;
            Assert.NotNull(catalog);
            // The world the site's boot receives from the stand-in names the species of its seed bank.
            using var session = new WorldSession(new AuthorityClient(config, null), Site, SiteData.LoadProject(Site).WorldSiteDataSha256, "pac-flight-272");
            // The wait ends on a fault too, so a failed start shows as an exception rather than a
            // timeout.
            var started = session.StartAsync();
            Until(() => session.World != null || started.IsFaulted);
            Assert.Null(started.Exception);

            // The travel starts before it has a world; the world is handed over next, and the
            // species packs it needs come from that world.
            var travel = PackTravel.Start(Site, "Pacific Flight", config, PackPriority.Travel);
            PackTravel.WorldArrived(Site, session.World);
            Until(() => travel.Done);
            Assert.Null(travel.Error);
            // The species the world names: its plants and its seed bank.
            var species = PackNeeds.FromWorld(session.World).Keys.Select(id => "species-" + id).ToList();
            Assert.NotEmpty(species);
            // The project pack is checked along with the species, each by hashing the cached file
            // at its catalog path.
            foreach (var name in species.Prepend("project-" + Site))
            {
                var bundle = catalog.bundles[name];
                Assert.Equal(bundle.sha256, PackFetcher.Sha256Of(PackCache.BundlePath(catalog, bundle)));
            }
            Assert.True(travel.Received > 0);
            Assert.True(PackStartup.OnDevice(catalog, Site));

            // A second Start for the same site gives a new travel, and with everything cached it
            // receives 0 bytes.
            var again = PackTravel.Start(Site, "Pacific Flight", config, PackPriority.Travel);
            Assert.NotSame(travel, again);
            PackTravel.WorldArrived(Site, session.World);
            Until(() => again.Done);
            Assert.Null(again.Error);
            Assert.Equal(0, again.Received);
        }

        [Fact]
        public void A_download_cut_off_partway_resumes_from_its_part_file()
        {
            var catalog = PackAssets.Catalog;
            var bundle = catalog.bundles["species-pili"];
            // A fresh temp folder for each test, with the file named by its hash as in the cache.
            string destination = Path.Combine(Path.GetTempPath(), "torlavex-pack-" + Guid.NewGuid().ToString("N"), bundle.sha256 + ".bundle");
            // Only the first answer is cut, to 40 bytes; later answers pass whole.
            var cut = new CutOnce(40);
            // A 10 ms retry delay keeps the resume fast, and 20 s without progress is long enough
            // that the fetcher does not give up during the test.
            using var fetcher = new PackFetcher(cut) { GiveUpWithoutProgress = TimeSpan.FromSeconds(20), RetryDelay = TimeSpan.FromMilliseconds(10) };
            var request = new PackFetcher.Request { Label = "Species: pili", RelativeUrl = catalog.BundleUrl(bundle), Sha256 = bundle.sha256, Bytes = bundle.bytes, Destination = destination };
            var fetched = fetcher.FetchAsync(request, Hosts());
            Until(() => fetched.IsCompleted);
            Assert.NotNull(fetched.Result);
            // The first answer stopped after 40 bytes; the next asked for the rest and got it.
            Assert.Equal(new[] { "", "bytes=40-" }, cut.Ranges);
            Assert.Equal(new[] { 200, 206 }, cut.Statuses);
            Assert.Equal(bundle.sha256, PackFetcher.Sha256Of(destination));
            // Once the download completes and checks out, the part file is gone and only the
            // destination remains.
            Assert.False(File.Exists(PackFetcher.PartPath(destination)));
            Directory.Delete(Path.GetDirectoryName(destination), true);
        }

        [Fact]
        public void A_resume_answered_without_its_range_starts_the_download_again()
        {
            var catalog = PackAssets.Catalog;
            var bundle = catalog.bundles["species-pili"];
            string destination = Path.Combine(Path.GetTempPath(), "torlavex-pack-" + Guid.NewGuid().ToString("N"), bundle.sha256 + ".bundle");
            // The resume's 206 comes back with its Content-Range removed.
            var cut = new CutOnce(40, dropRange: true);
            using var fetcher = new PackFetcher(cut) { GiveUpWithoutProgress = TimeSpan.FromSeconds(20), RetryDelay = TimeSpan.FromMilliseconds(10) };
            var request = new PackFetcher.Request { Label = "Species: pili", RelativeUrl = catalog.BundleUrl(bundle), Sha256 = bundle.sha256, Bytes = bundle.bytes, Destination = destination };
            var fetched = fetcher.FetchAsync(request, Hosts());
            Until(() => fetched.IsCompleted);
            // The fetch still succeeds, only after a third, whole request.
            Assert.Null(fetched.Exception);
            // The 206 named no range, so its bytes were not written; the next asked for the whole file.
            Assert.Equal(new[] { "", "bytes=40-", "" }, cut.Ranges);
            Assert.Equal(bundle.sha256, PackFetcher.Sha256Of(destination));
            Directory.Delete(Path.GetDirectoryName(destination), true);
        }

        [Fact]
        public void A_pack_the_host_answers_404_for_brings_the_travels_retry_problem_after_the_site_opened()
        {
            // The shipped catalog with one more species, whose bundle the host does not have.
            var text = JObject.Parse(File.ReadAllText(Path.Combine(StreamingFiles.Root, StreamingFiles.GameFolder, PackAssets.CatalogPath)));
            text["packs"]["species-nowhere"] = new JObject { ["kind"] = "species", ["species"] = "nowhere", ["bundle"] = "species-nowhere" };
            // A bundle entry the host does not serve, so its download answers 404.
            text["platforms"][PackAssets.PlatformName]["bundles"]["species-nowhere"] = new JObject { ["sha256"] = new string('0', 64), ["bytes"] = 10 };
            PackAssets.Use(PackCatalog.Parse(text.ToString(), PackAssets.PlatformName, Application.unityVersion));
            string problem = null;
            Action retry = null;
            // The handler keeps the last detail and retry action, which the test polls for.
            PackTravel.Problem = (detail, again) => (problem, retry) = (detail, again);

            var travel = PackTravel.Start(Site, "Pacific Flight", config, PackPriority.Travel);
            // A hand-built world whose seed bank carries the missing species, so the travel needs
            // that pack.
            PackTravel.WorldArrived(Site, new JObject { ["seedBank"] = new JObject { ["carried"] = new JArray(new JObject { ["species"] = "nowhere" }) } });
            Until(() => problem != null);
            // A failed species pack does not stop the travel: the site opens, the travel has no
            // error, and the site's detail stays pending.
            Assert.True(travel.Opened);
            Assert.Null(travel.Error);
            Assert.Contains("Cannot download Species: nowhere", problem);
            Assert.Contains("HTTP 404", problem);
            Assert.NotNull(retry);
            Assert.True(PackTravel.DetailPending(Site));
        }

        [Fact]
        public void A_site_pack_the_host_answers_404_for_brings_the_travels_retry_problem_and_the_retry_runs_the_travel_again()
        {
            // The shipped catalog whose pacific-flight project pack is carried by a bundle the host does not have.
            var text = JObject.Parse(File.ReadAllText(Path.Combine(StreamingFiles.Root, StreamingFiles.GameFolder, PackAssets.CatalogPath)));
            // The site's own project pack now points at a bundle the host lacks.
            text["packs"]["project-" + Site]["bundle"] = "project-nowhere";
            text["platforms"][PackAssets.PlatformName]["bundles"]["project-nowhere"] = new JObject { ["sha256"] = new string('0', 64), ["bytes"] = 10 };
            PackAssets.Use(PackCatalog.Parse(text.ToString(), PackAssets.PlatformName, Application.unityVersion));
            string problem = null;
            Action retry = null;
            PackTravel.Problem = (detail, again) => (problem, retry) = (detail, again);

            var travel = PackTravel.Start(Site, "Pacific Flight", config, PackPriority.Travel);
            Until(() => problem != null);
            // Unlike a species pack, a failed project pack ends the travel with an error.
            Assert.True(travel.Opened && travel.Done);
            Assert.NotNull(travel.Error);
            Assert.Contains("Cannot download Project: nowhere", problem);
            Assert.Contains("HTTP 404", problem);
            // Cleared first, so the wait below only ends on the problem the retried travel
            // reports.
            problem = null;
            retry();
            Until(() => problem != null);
            Assert.Contains("HTTP 404", problem);
        }

        IReadOnlyList<string> Hosts()
        {
            using var http = new HttpClient();
            var config = http.GetStringAsync(server.Url + "/auth-config");
            Until(() => config.IsCompleted);
            return PackHosts.FromAuthConfig(JObject.Parse(config.Result), server.Url);
        }


        // A connection that ends after the first bytes of its first answer, as a cut download does.
        sealed class CutOnce : DelegatingHandler
        {
            /// <summary>
            /// Number of bytes the first answer keeps.
            /// </summary>
            readonly int keep;
            readonly bool dropRange;
            /// <summary>
            /// One entry for each request, in order; a request without a Range header is recorded
            /// as "".
            /// </summary>
            public readonly List<string> Ranges = new List<string>();
            public readonly List<int> Statuses = new List<int>();

            public CutOnce(int keep, bool dropRange = false) : base(new HttpClientHandler()) => (this.keep, this.dropRange) = (keep, dropRange);

            /// <summary>
            /// Wraps a real HttpClientHandler and records each request's Range and status after the
            /// real answer arrives.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            {
                var response = await base.SendAsync(request, cancel);
                Ranges.Add(request.Headers.Range?.ToString() ?? "");
                Statuses.Add((int)response.StatusCode);
                // Ranges was just appended to, so a count of 1 means the first request; its body
                // is replaced by its first keep bytes.
                if (Ranges.Count == 1)
                    response.Content = new ByteArrayContent((await response.Content.ReadAsByteArrayAsync(cancel)).Take(keep).ToArray());
                // A host that answers a resume with 206 but names no range.
                else if (dropRange && (int)response.StatusCode == 206)
                    response.Content.Headers.ContentRange = null;
                // Other answers go back unchanged, apart from the dropped Content-Range on a 206
                // when dropRange is set.
                return response;
            }
        }
    }
}
