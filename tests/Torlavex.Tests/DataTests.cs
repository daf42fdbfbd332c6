using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.World;
using Xunit;

namespace Torlavex.Tests
{
    // The data the start and the globe read, through the game's own readers.
    [Collection(Game.InProcess)]
    public class DataTests
    {
        [Fact]
        public void The_globe_loads_with_two_playable_projects()
        {
            var globe = GlobeData.Load();
            Assert.Equal(GlobeData.Format, globe.format);
            var playable = globe.projects.FindAll(p => p.playable);
            Assert.True(playable.Count >= 2);
            Assert.NotNull(globe.ProjectById(globe.defaultProject));
        }

        // What the start reads of a site before play: the project's map (SiteData.LoadProject) and
        // its species catalogue (PlantEcology, SpeciesCatalog), which must know the site's species.
        [Theory]
        [InlineData("pacific-flight")]
        [InlineData("ohia-lani")]
        public void A_playable_site_loads_with_its_species_catalogue(string project)
        {
            Assert.True(GlobeData.Load().ProjectById(project).playable);
            var site = SiteData.LoadProject(project);
            Assert.Equal(project, site.siteId);
            Assert.Equal("pac-flight-272", site.WorldRulesetVersion);
            Assert.False(string.IsNullOrEmpty(site.WorldSiteDataSha256));
            _ = new PlantEcology(site);   // what play attaches with; throws on a catalogue it cannot read
            var catalog = new SpeciesCatalog(site);
            Assert.All(site.species, species => Assert.True(catalog.Has(species.id), species.id));
        }

        [Fact]
        public void The_desktop_delivery_profile_resolves()
        {
            var profile = DeliveryProfiles.Resolve("desktop", DeliveryProfiles.ReadResource);
            Assert.Equal("desktop", (string)profile["profile"]);
            Assert.Throws<System.InvalidOperationException>(() => DeliveryProfiles.Resolve("no-such-profile", DeliveryProfiles.ReadResource));
        }
    }
}
