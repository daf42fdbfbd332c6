using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Globe;
using Torlavex.Tutorials;
using UnityEngine;
using Xunit;

namespace Torlavex.Tests
{
    // The planetary view's jobs as a player meets them: Player (the scene's SiteBootstrap, the frame loop) against
    // the authority stand-in, driven by the game's own self-test harness (-selfTest -<flag>) from where a player
    // starts each job (injected mouse drags and wheel, the director's Enter and ReturnToGlobe that the pins and the
    // brand button call, the row menu's Reset…); each test reads the checks that state the job's result. Each run
    // ends once its last check is logged; the checks of pointer picks and sizes, which the engine stand-in does not
    // compute, are not read. Then the tutorials gate the globe's Tutorials card follows, in-process.
    [Collection(Game.InProcess)]
    public sealed class GlobeJobTests : IClassFixture<AuthorityTests.Server>
    {
        readonly AuthorityTests.Server server;
        // The landing run serves the travel and the return, the two halves of one trip.
        static Game landing;

        public GlobeJobTests(AuthorityTests.Server server) => this.server = server;

        // Runs the self-test with its flags until the check that starts with `last` is logged (passed or failed).
        Game Play(string last, params string[] arguments) =>
            Game.SelfTest(last, new[] { "-authority", server.Url, "-selfTest" }.Concat(arguments).ToArray());


        Game Landing() => landing ??= Play("entering pacific-flight lands on its site", "-landingTest");

        [Fact]
        public void Dragging_the_globe_turns_and_rolls_the_Earth()
        {
            var run = Play("a left drag turns the Earth", "-globeMouseTest");
            run.AssertPassed("a right drag turns the Earth under the pointer", "a middle drag rolls the Earth about the view's center",
                "an Option + right drag rolls the Earth too", "a left drag turns the Earth as the right drag does");
        }

        [Fact]
        public void Entering_a_project_from_the_globe_travels_and_lands_on_its_site()
        {
            // The trip starts on the globe the return reached, so the landing is a travel from it.
            Landing().AssertPassed("the globe button returns to the planetary view", "entering pacific-flight lands on its site");
        }

        [Fact]
        public void Scrolling_into_a_project_enters_it_and_lands()
        {
            var run = Play("the entry lands on the site", "-creditsTest");
            run.AssertPassed("zooming in over Pacific Flight starts the entry", "the entry lands on the site");
        }

        [Fact]
        public void Leaving_a_site_returns_to_the_globe()
        {
            Landing().AssertPassed("the globe button returns to the planetary view");
        }

        [Fact]
        public void A_load_that_never_finished_leaves_its_note_on_the_landing_card()
        {
            var run = Play("the landing card says", "-startOverTest", "-loadMarker", "on", "-worldCache", "on", "-testLoadMarker", "pacific-flight");
            run.AssertPassed("the start built pacific-flight without its world", "the marker file stays while the world has not shown",
                "the landing card says \"Pacific Flight did not finish loading last time.\"");
        }

        [Fact]
        public void Reset_from_the_project_row_starts_the_world_over_on_the_server()
        {
            var run = Play("ʻŌhiʻa Lani's world started over", "-startOverTest", "-startMapChoice");
            run.AssertPassed("the question opens and names ʻŌhiʻa Lani", "the start over of ʻŌhiʻa Lani finishes within 60 s (answer Done)",
                "ʻŌhiʻa Lani's world started over");
        }

        // The wheel's entry picks the project its aim is in (GameDirector.UpdateWheelEntry): only a playable one whose
        // whole outline is on the visible side, only when it is the one such project there, and, close in, only when
        // its outline is large enough on the screen to be meant.
        [Fact]
        public void The_wheel_aims_at_the_one_playable_project_its_point_is_in_when_it_is_large_enough()
        {
            static GlobeData.Project Square(string id, double half, bool playable = true, double at = 0) => new GlobeData.Project
            {
                id = id, playable = playable,
                boundary = new List<double[]> { new[] { at - half, -half }, new[] { at - half, half }, new[] { at + half, half }, new[] { at + half, -half } },
            };
            // Latitude and longitude as the screen's y and x; points north of 5 degrees are behind the globe.
            (float, float, bool) OnScreen(double lat, double lon) => ((float)lon, (float)lat, lat < 5);
            string Aimed(bool close, params GlobeData.Project[] projects) => GlobeMath.AimedProject(projects, OnScreen, Vector2.zero, close)?.id;

            var wide = Square("wide", 0.5);
            Assert.Equal("wide", Aimed(true, wide, Square("closed", 0.4, playable: false)));
            Assert.Null(Aimed(true, wide, Square("other", 0.3)));
            Assert.Null(Aimed(true, Square("small", 0.02)));
            Assert.Equal("small", Aimed(false, Square("small", 0.02)));
            Assert.Null(Aimed(true, Square("aside", 0.5, at: 2)));
            Assert.Equal("wide", Aimed(true, wide, Square("behind", 4.6, at: 0.5)));
        }

        // The globe's Tutorials card shows as TutorialGate says, from the world server's features answer: a server
        // that turns the tutorial off keeps it off for its session even when a later answer says on; another server,
        // or a switch that is not a JSON boolean, leaves it as built (on).
        [Fact]
        public void The_tutorials_gate_follows_the_servers_first_answer_and_the_build_otherwise()
        {
            try
            {
                ServerFeatures.Take("http://127.0.0.1:1", JObject.Parse("{\"tutorial\":false}"));
                Assert.False(TutorialGate.Open);
                ServerFeatures.Take("http://127.0.0.1:1", JObject.Parse("{\"tutorial\":true}"));
                Assert.False(TutorialGate.Open);
                ServerFeatures.Take("http://127.0.0.1:2", new JObject());
                Assert.True(TutorialGate.Open);
                ServerFeatures.Take("http://127.0.0.1:3", JObject.Parse("{\"tutorial\":\"false\"}"));
                Assert.True(TutorialGate.Open);
            }
            finally { ServerFeatures.Forget(); }
        }

        sealed class ImageryHost : MonoBehaviour { }

        // Zoomed in over Hawaii with no satellite atlas shown yet, the first one (a level coarser than wanted, its
        // tiles already cached) is copied, stitched and shown while the view asks for imagery every frame.
        [Fact]
        public void Zoomed_in_with_no_imagery_shown_the_first_atlas_arrives()
        {
            EngineLoop.Boot(null, typeof(ViewportImagery).Assembly);
            try
            {
                double lat = 19.6, lon = -155.05, altitude = 6500;
                var inverse = Quaternion.Inverse(GlobeMath.FromUnitVectors(GlobeMath.LatLonToSphere(lat, lon).normalized, Vector3.forward));
                var footprint = ViewportImagery.FootprintOf(1f + (float)(altitude / 6.371e6), 16f / 9f, inverse, lat, lon, 1080f);
                var wanted = ViewportImagery.PlanFor(footprint, lat, altitude, ViewportImagery.Usgs);
                var first = ViewportImagery.PlanFor(footprint, lat, altitude, ViewportImagery.Usgs, 15, Math.Max(15, wanted.level - 1));
                Assert.Equal("planned", first.status);
                foreach (var tile in first.tiles)
                    ViewportImagery.CacheTile(tile.key, new Texture2D(256, 256, TextureFormat.RGBA32, false));
                var imagery = new ViewportImagery(new GameObject("Globe").AddComponent<ImageryHost>());
                for (int frame = 0; frame < 300 && imagery.Incoming == null; frame++)
                {
                    imagery.Update(lat, lon, altitude, footprint, inverse, 1f / 60f);
                    EngineLoop.Step();
                    System.Threading.Thread.Sleep(5);
                }
                Assert.NotNull(imagery.Incoming);
            }
            finally { EngineLoop.Reset(); }
        }
    }
}
