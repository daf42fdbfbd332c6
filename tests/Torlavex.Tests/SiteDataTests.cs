using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Play;
using Torlavex.Tutorials;
using Torlavex.World;
using Xunit;

namespace Torlavex.Tests
{
    // The sites' data (Generated/<site>, Generated/projects, globe.json, SiteOverrides), through the
    // game's own readers.
    [Collection(Game.InProcess)]
    public class SiteDataTests
    {
        // A planted tree stands only where the site gives its species' crown (crownSpecies):
        // Prediction.Apply plans it through CrownSpace and writes the tree record.
        [Theory]
        [InlineData("pacific-flight")]
        [InlineData("ohia-lani")]
        public void A_tree_planted_on_a_playable_site_stands(string siteId)
        {
            var site = SiteData.LoadProject(siteId);
            var catalog = new SpeciesCatalog(site);
            var context = new Prediction.Context { Site = site, Catalog = catalog, Locator = CellLocator.For(site), NowMs = 1765843200000 };
            var trees = catalog.Species.Where(s => !s.isGroundCover).Select(s => s.id).ToList();
            Assert.Contains("acacia-koa", trees);
            foreach (var species in trees)
            {
                var world = new JObject
                {
                    ["revision"] = 1, ["siteId"] = siteId, ["cells"] = new JObject(), ["nextPlantId"] = 1,
                    ["seedBank"] = new JObject { ["version"] = 2, ["carried"] = new JArray(new JObject { ["species"] = species, ["fresh"] = 0, ["dry"] = 3 }) },
                    ["fencePosts"] = new JArray(), ["fenceSegments"] = new JArray(),
                };
                var action = new JObject { ["type"] = "plant", ["cell"] = site.startCell, ["species"] = species, ["placement"] = "centered" };
                var result = Prediction.Apply(world, action, context);
                Assert.Null(result.Reason);
                Assert.False(result.SeedOnly, species + " only spent its seed");
                Assert.Contains(world["cells"][site.startCell]["plants"]["trees"], tree => (string)tree["species"] == species);
            }
        }

        // A fence edit that swaps one segment for another (Materials.Settle, as Prediction.Apply
        // calls it) pays for the new segment and refunds the old one.
        [Fact]
        public void A_fence_segment_swapped_for_another_costs_its_wood()
        {
            var world = new JObject { ["fencePosts"] = new JArray("a", "b", "c"), ["fenceSegments"] = new JArray("a|b") };
            Materials.Change(world, "wood", 100, 1000);
            var before = Materials.Before(world);
            world["fenceSegments"] = new JArray("b|c");
            var values = new System.Collections.Generic.Dictionary<string, long> { ["fence.buildWood"] = 30, ["fence.refundWood"] = 20, ["fence.brokenRefundWood"] = 0, ["wood.capTenths"] = 1000 };
            Materials.Settle(world, before, values, false, 0);
            Assert.Equal(90, Materials.Amount(world, "wood"));
        }

        // The site is several rings wider than the 19 cells, its camera frames the cells and their
        // trees from past 100 m, its ground rises and falls, and its soils run from rock to restored.
        [Theory]
        [InlineData("pacific-flight")]
        [InlineData("ohia-lani")]
        public void A_playable_site_is_large_enough_to_play(string siteId)
        {
            var site = SiteData.LoadProject(siteId);
            var start = site.CellsByIndex[site.startCell];
            Assert.True(site.cells.Count > 100);
            Assert.All(start.neighbors.SelectMany(n => site.CellsByIndex[n].neighbors), id => Assert.True(site.CellsByIndex.ContainsKey(id)));
            Assert.True(SiteCameraFraming.Compute(site, null, 16f / 9f, 60f).MaxDistance > 100f);
            var soils = site.cells.Select(c => c.soil).ToHashSet();
            Assert.Superset(new[] { SoilValue.Rock, SoilValue.Compacted, SoilValue.Bare, 3, SoilValue.Restored }.ToHashSet(), soils);
            Assert.NotEmpty(site.mappedCanopies);
            Assert.All(site.mappedCanopies, c => Assert.Contains(c.id, site.CellsByIndex[c.h3Index].canopies));

            var ground = GroundBuilder.Export.Read(site);
            var positions = ground.Read<float>("field.position");
            var heights = Enumerable.Range(0, positions.Length / 3).Select(v => positions[v * 3 + 1]).ToList();
            Assert.True(heights.Max() - heights.Min() > 1f);
            Assert.Equal(site.cells.Count, ((JArray)ground.Header["cells"]).Count);
        }

        // Each tutorial's site loads through SiteData.LoadProject with its tutorial block, which the
        // game's Tutorial reads once the world is in training; the globe lists its project.
        [Theory]
        [InlineData("backyard", "backyard")]
        [InlineData("orchard", "hoohui")]
        [InlineData("soldera", "pacific-flight")]
        public void A_tutorial_site_loads_with_its_tutorial(string tutorialId, string map)
        {
            var info = TutorialCatalog.Find(tutorialId);
            var site = SiteData.LoadProject(info.SiteId);
            Assert.Equal(map, site.siteId);
            Assert.Equal(tutorialId, site.tutorial.id);
            Assert.True(site.CellsByIndex.ContainsKey(site.tutorial.startHex));
            var world = new JObject { ["training"] = new JObject { ["tutorial"] = tutorialId, ["step"] = 1 } };
            var tutorial = Tutorial.Of(site, world);
            Assert.Equal(info.Steps, tutorial.StepCount);
            Assert.False(tutorial.Locked(site.tutorial.startHex, "plant"));
            var project = GlobeData.Load().FileProjectById(info.SiteId);
            Assert.Equal(map, project.map);
        }

        // The catalogue holds the species the game names by id, and one naturalized species.
        [Fact]
        public void The_catalogue_holds_the_named_species_and_a_naturalized_one()
        {
            var catalog = new SpeciesCatalog(SiteData.LoadProject("pacific-flight"));
            foreach (var id in new[] { "acacia-koa", "ilima", "wiliwili", "aalii", "metrosideros-polymorpha" })
                Assert.Equal("native", catalog.Get(id).Status());
            Assert.Contains(catalog.Species, s => s.Status() == "naturalized");
        }

        // Razing writes the hex's soil bank first (SoilBank.Record, as Prediction's raze does), so
        // the seeds a tree had rained into the soil stay there once the tree is gone.
        [Fact]
        public void Razing_a_seeding_tree_keeps_the_soil_bank_it_built()
        {
            var site = SiteData.LoadProject("pacific-flight");
            var catalog = new SpeciesCatalog(site);
            long halfLife = SoilBank.HalfLifeMs(catalog.Get("acacia-koa"));
            var hex = new JObject
            {
                ["plants"] = new JObject { ["trees"] = new JArray(new JObject { ["species"] = "acacia-koa", ["growth"] = 5 }), ["groundCovers"] = new JArray() },
                ["soilBank"] = new JObject { ["acacia-koa"] = new JObject { ["milliSeeds"] = 10, ["at"] = 0 } },
            };
            var world = new JObject { ["siteId"] = "pacific-flight", ["cells"] = new JObject { [site.startCell] = hex } };
            long before = SoilBank.BankMilli(world, site, catalog, site.startCell, "acacia-koa", halfLife);
            Assert.True(before > 20, before.ToString());
            SoilBank.Record(world, site, catalog, site.startCell, halfLife);
            hex["plants"]["trees"] = new JArray();
            Assert.Equal(before, SoilBank.BankMilli(world, site, catalog, site.startCell, "acacia-koa", halfLife));
        }

        // The site overrides hold a footbridge and the field goats' paddock; the site's
        // footbridge-rail obstacles keep a goat off the bridge's two rails, not off its deck.
        [Fact]
        public void The_site_overrides_load()
        {
            Assert.NotEmpty(SiteGardenFeatures.LoadFootbridges("pacific-flight"));
            Assert.True(Torlavex.Live.PastureGoats.Load("pacific-flight").Count > 0);
            var site = SiteData.LoadProject("pacific-flight");
            var bridge = SiteGardenFeatures.LoadFootbridges("pacific-flight")[0];
            var axis = (bridge.To - bridge.From).normalized;
            var middle = (bridge.From + bridge.To) / 2f;
            var rail = new UnityEngine.Vector2(-axis.y, axis.x) * (bridge.Width / 2f - 0.05f);
            Assert.True(Torlavex.Live.SiteAnimals.Blocked(site, middle + rail) && Torlavex.Live.SiteAnimals.Blocked(site, middle - rail));
            Assert.False(Torlavex.Live.SiteAnimals.Blocked(site, middle));
        }

        // A walker on a footbridge whose banks stand at different heights stands on the sloped deck
        // at the deck's own height there (WalkSurfaces, what the site's walkers stand on).
        [Fact]
        public void A_sloped_footbridge_deck_is_walked_at_its_own_height()
        {
            var bridge = SiteGardenFeatures.LoadFootbridges("pacific-flight")[0];
            float Ground(float x, float z) => 0.2f * x + 0.1f * z;
            var walk = WalkSurfaces.Build(null, new[] { bridge }, Ground);
            var (from, to, _) = SiteGardenFeatures.DeckTop(bridge, Ground);
            Assert.NotEqual(from.y, to.y);
            foreach (var share in new[] { 0.25f, 0.5f, 0.75f })
            {
                var at = UnityEngine.Vector3.Lerp(from, to, share);
                float x = UnityEngine.Mathf.RoundToInt(at.x / WalkSurfaces.Cell) * WalkSurfaces.Cell;
                float z = UnityEngine.Mathf.RoundToInt(at.z / WalkSurfaces.Cell) * WalkSurfaces.Cell;
                float along = ((x - from.x) * (to.x - from.x) + (z - from.z) * (to.z - from.z))
                    / ((to.x - from.x) * (to.x - from.x) + (to.z - from.z) * (to.z - from.z));
                Assert.Equal(UnityEngine.Mathf.Lerp(from.y, to.y, along), walk.Top(x, z).Value, 2);
            }
        }

        // A goat whose walk to the next hex has ended stands on that hex, the one CurrentHex names,
        // not back on the hex it left.
        [Fact]
        public void A_goat_whose_walk_has_ended_stands_on_the_hex_it_walked_to()
        {
            var site = SiteData.LoadProject("pacific-flight");
            var from = site.CellsByIndex[site.startCell];
            var to = site.CellsByIndex[from.neighbors[0]];
            var goat = new JObject { ["currentIndex"] = from.index, ["nextIndex"] = to.index, ["departedAt"] = 0, ["arrivesAt"] = 1000 };
            var at = Torlavex.Live.GoatMotion.Position(goat, Torlavex.Live.GoatMotion.SampleAt(goat, 2000), site.CellsByIndex).Value;
            Assert.Equal(to.index, Torlavex.Live.GoatMotion.CurrentHex(goat, 2000));
            Assert.Equal(to.x, at.X, 3);
            Assert.Equal(to.z, at.Z, 3);
            Assert.Equal((0d, 0d), (at.HeadingZ, at.HeadingX));
        }
    }
}
