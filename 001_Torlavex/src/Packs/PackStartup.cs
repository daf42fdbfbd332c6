/*
 * Picks the site a launch builds first: the wanted site, unless it lacks its open-time packs and a
 * site the app carries already has all of them, in which case that site stands in and the result
 * reports it through substituted.
 */
using System.Linq;
using Torlavex.Tutorials;
using UnityEngine;

namespace Torlavex.Packs
{
    /// <summary>
    /// Which site the game opens on. If the wanted site's packs are not on the device yet,
    /// the start builds a site the app carries whose packs are, shows the planetary view at once,
    /// and the wanted site downloads under the globe and the travel. Downloads only.
    /// </summary>
    public static class PackStartup
    {
        /// <summary>The site a launch should build first: the wanted one, unless its packs are missing and another site's are already on this device.</summary>
        public static string Choose(string wanted, out bool substituted)
        {
            substituted = false;
            // Substitution happens only with downloads, a catalog, and the wanted site not fully
            // on the device.
            if (PackAssets.Downloads && PackAssets.Catalog is { } catalog && !OnDevice(catalog, wanted))
            {
                // The candidates are project packs that the app carries; the site id is the pack
                // id without its prefix, so "project-x" gives "x". The first one in catalog order
                // that is not tutorial-only and is fully on the device is taken.
                var ready = catalog.packs.Values.Where(p => p.kind == "project" && p.bundle != null
                    && catalog.InApp(p.bundle) && p.id.StartsWith("project-", System.StringComparison.Ordinal)).Select(p => p.id.Substring("project-".Length))
                    .FirstOrDefault(site => !TutorialCatalog.TutorialOnlySite(site) && OnDevice(catalog, site));
                if (ready != null)
                {
                    substituted = true;
                    Debug.Log($"Packs: {wanted}'s packs are not on this device yet, so the start builds {ready}, which the app carries, and shows the planetary view at once; {wanted} downloads under the globe and the travel.");
                    return ready;
                }
            }
            // When nothing qualifies, the wanted site is returned and substituted stays false.
            return wanted;
        }

        /// <summary>Whether every pack a site opens with is on the device.</summary>
        public static bool OnDevice(PackCatalog catalog, string siteId)
        {
            // A site with no project pack in the catalog never counts as on the device.
            if (!catalog.packs.ContainsKey(PackNeeds.ProjectPack(siteId))) return false;
            var downloads = new PackDownloads(catalog, null, null, null, PackPriority.Prefetch);
            return downloads.Missing(PackNeeds.OpenIds(catalog, siteId)).Count == 0;
        }
    }
}
