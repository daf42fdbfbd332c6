/*
 * Shows a species' seed label and seed picture instead of its name and portrait while a backyard
 * tutorial has not yet revealed that species.
 */
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.World;

namespace Torlavex.Tutorials {
    public static class TutorialNames {
        public static string Display(SiteData site, JObject world, string species, string name) {
            return Unnamed(site, world, species) ? GameText.SeedLabel(species) : name;
        }

        /// <summary>
        /// False for null inputs, species without a seed label and non-backyard tutorials; revealed
        /// species are looked up under the tutorial site's id.
        /// </summary>
        public static bool Unnamed(SiteData site, JObject world, string species) {
            if (species == null || site == null || site.tutorial == null
                || GameText.SeedLabel(species) == null) return false;
            var tutorial = Torlavex.Play.Tutorial.Of(site, world);
            if (tutorial == null || !tutorial.IsBackyard) return false;
            return !System.Linq.Enumerable.Contains(
                TutorialProgress.Revealed(tutorial.Site.id), species);
        }

        public static string Picture(SiteData site, JObject world, string species) {
            if (species == null) return null;
            // For species fern this gives portraits/seeds/fern.png while hidden and
            // portraits/fern.png once revealed.
            return Unnamed(site, world, species)
                ? SeedPicture(species) : "portraits/" + species + ".png";
        }

        public static string SeedPicture(string species) {
            return "portraits/seeds/" + species + ".png";
        }
    }
}
