using Torlavex.Globe;
using Xunit;

namespace Torlavex.Tests
{
    // The data the start and the globe read, through the game's own readers.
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

        [Fact]
        public void The_desktop_delivery_profile_resolves()
        {
            var profile = DeliveryProfiles.Resolve("desktop", DeliveryProfiles.ReadResource);
            Assert.Equal("desktop", (string)profile["profile"]);
            Assert.Throws<System.InvalidOperationException>(() => DeliveryProfiles.Resolve("no-such-profile", DeliveryProfiles.ReadResource));
        }
    }
}
