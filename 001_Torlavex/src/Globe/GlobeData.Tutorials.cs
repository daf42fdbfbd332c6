/*
 * The part of the globe data that follows the tutorials: the cards of sites that exist only for a
 * tutorial show in the project list while the server offers the tutorials.
 */
using System.Collections.Generic;
using Torlavex.Tutorials;

namespace Torlavex.Globe
{
    public sealed partial class GlobeData
    {
        /// <summary>
        /// Shows the cards of tutorial-only sites in projects while the tutorials are open, and
        /// hides them otherwise; keep names one project that stays shown either way. The cards
        /// from the file are kept aside on the first call. True when the list changed.
        /// </summary>
        public bool ShowTutorialSites(bool open, string keep)
        {
            fileProjects ??= projects ?? new List<Project>();
            var shown = fileProjects.FindAll(p => open || p.id == keep
                || !TutorialCatalog.TutorialOnlySite(p.id));
            if (projects != null && projects.Count == shown.Count && !shown.Exists(p => !projects.Contains(p)))
                return false;
            projects = shown;
            return true;
        }
    }
}
