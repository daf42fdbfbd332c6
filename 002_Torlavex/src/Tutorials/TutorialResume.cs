/*
 * Remembers the last tutorial site shown and offers it for resuming only while that site's
 * tutorial is InProgress.
 */
namespace Torlavex.Tutorials {
    public static class TutorialResume {
        private const string ShownKey = "tutorials.shownSite";

        public static void Shown(string siteId) {
            // A null site is stored as empty, which SiteFor treats as no site; an unchanged value
            // skips the write.
            var key = siteId ?? "";
            if ((DevicePrefs.GetString(ShownKey, "") ?? "") == key) return;
            DevicePrefs.SetString(ShownKey, key);
            DevicePrefs.Save();
        }

        public static string Site {
            get { return SiteFor(DevicePrefs.GetString(ShownKey, "")); }
        }

        public static string SiteFor(string shown) {
            if (shown != null && shown.Length > 0) {
                var t = TutorialCatalog.ForSite(shown);
                if (t != null && TutorialProgress.State(t.Id) == TutorialState.InProgress) return shown;
            }
            return null;
        }

        /// <summary>
        /// Records the site and marks its tutorial started; a Done tutorial stays Done, so Site
        /// then returns null.
        /// </summary>
        public static void PlantForTest(string siteId) {
            Shown(siteId);
            var t = TutorialCatalog.ForSite(siteId);
            if (t != null) TutorialProgress.MarkStarted(t.Id);
        }
    }
}
