/*
 * Loads the person figure shown beside a tree for scale in three steps: load the cast catalog,
 * pick a member, and build that member's rig through caller-supplied delegates. Each failure maps
 * to an Outcome and a one-line status text, and is reported under NoticeThing with a separate log
 * detail. Success clears that notice. ReportUnavailable and ClearNotice let callers report or
 * clear the same notice outside this load.
 */
using System;
using Torlavex.Play;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// Picks and loads the cast person shown beside a tree for scale, reporting through
    /// the notice hook when it cannot be shown.
    /// </summary>
    public static class TreeViewerScalePerson
    {
        public const string NoticeThing = "tree-viewer-scale-person";
        public const string PreferredMemberId = "cast-01";

        public enum Outcome
        {
            Loaded,
            CatalogMissingReported,
            LoadFailedReported,
        }

        /// <summary>
        /// Returns the rig, or null with error set to a reason.
        /// </summary>
        public delegate TRig CreateRig<TRig>(CastMemberInfo info, out string error) where TRig : class;

        /// <summary>
        /// Catalog and Member are filled in as far as loading got, so a failed rig build still
        /// carries the member that was tried.
        /// </summary>
        public readonly struct Result<TRig> where TRig : class
        {
            public readonly TRig Rig;
            public readonly CastCatalog Catalog;
            public readonly CastMemberInfo Member;
            public readonly Outcome Outcome;
            public readonly string StatusText;

            public Result(TRig rig, CastCatalog catalog, CastMemberInfo member, Outcome outcome, string statusText)
            {
                Rig = rig;
                Catalog = catalog;
                Member = member;
                Outcome = outcome;
                StatusText = statusText;
            }
        }

        /// <summary>The preferred member, else the first one present; null when the
        /// catalog has none.</summary>
        public static CastMemberInfo PickMember(CastCatalog catalog)
        {
            if (catalog?.Members == null || catalog.Members.Count == 0) return null;
            // Casting to object compares references directly, bypassing any == overload on the
            // member type; null entries are skipped.
            var member = catalog.Members.Find(m => m != null && m.Id == PreferredMemberId);
            if (member == null)
            {
                // When every entry is null this also returns null.
                member = catalog.Members.Find(m => m != null);
            }
            return member;
        }

        public static string FormatFallbackText(string reason)
        {
            // For example, "rig missing.\n" becomes "Scale person: rig missing; showing a
            // silhouette".
            string detail = string.IsNullOrWhiteSpace(reason)
                ? "cast person failed to load"
                : reason.Replace('\r', ' ').Replace('\n', ' ').Trim().TrimEnd('.');
            return "Scale person: " + detail + "; showing a silhouette";
        }

        public static Result<TRig> LoadOrReport<TRig>(Func<CastCatalog> loadCatalog, CreateRig<TRig> createRig)
            where TRig : class
        {
            // Both delegates are checked before either is called.
            if (loadCatalog == null) throw new ArgumentNullException(nameof(loadCatalog));
            if (createRig == null) throw new ArgumentNullException(nameof(createRig));

            CastCatalog catalog;
            try
            {
                // A catalog load that throws is reported with the same outcome as a null catalog;
                // only the text and log detail differ.
                catalog = loadCatalog();
            }
            catch (Exception ex)
            {
                string text = FormatFallbackText("cast catalog failed to load (" + ex.Message + ")");
                FailureNotice.Report(NoticeThing, text, ex.GetType().Name + ": " + ex.Message);
                return new Result<TRig>(null, null, null, Outcome.CatalogMissingReported, text);
            }

            if (catalog == null)
            {
                string text = FormatFallbackText("cast catalog missing or unreadable");
                FailureNotice.Report(NoticeThing, text, "CastCharacterRig.LoadCatalog returned null");
                return new Result<TRig>(null, null, null, Outcome.CatalogMissingReported, text);
            }

            var member = PickMember(catalog);
            if (member == null)
            {
                string text = FormatFallbackText("cast catalog has no members");
                FailureNotice.Report(NoticeThing, text, "CastCatalog.Members is empty");
                return new Result<TRig>(null, catalog, null, Outcome.CatalogMissingReported, text);
            }

            TRig rig;
            string error;
            // A createRig that throws and one that returns null both give LoadFailedReported. The
            // thrown case logs the exception, and the null case uses the error text.
            try
            {
                rig = createRig(member, out error);
            }
            catch (Exception ex)
            {
                string text = FormatFallbackText(ex.Message);
                string thrownId = string.IsNullOrWhiteSpace(member.Id) ? "unknown" : member.Id;
                FailureNotice.Report(NoticeThing, text,
                    "cast member " + thrownId + " threw " + ex.GetType().Name + ": " + ex.Message);
                return new Result<TRig>(null, catalog, member, Outcome.LoadFailedReported, text);
            }

            // A non-null rig counts as loaded even when error was also set.
            if (rig != null)
            {
                FailureNotice.Clear(NoticeThing);
                return new Result<TRig>(rig, catalog, member, Outcome.Loaded, null);
            }

            // A blank error falls back to the generic text.
            string failed = FormatFallbackText(string.IsNullOrWhiteSpace(error) ? "cast person failed to load" : error);
            string id = string.IsNullOrWhiteSpace(member.Id) ? "unknown" : member.Id;
            FailureNotice.Report(NoticeThing, failed, "cast member " + id + " failed to load");
            return new Result<TRig>(null, catalog, member, Outcome.LoadFailedReported, failed);
        }

        /// <summary>Reports that the scale person is not shown and returns the status text.</summary>
        public static string ReportUnavailable(string reason, string logDetail = null)
        {
            // This ends in "not shown" rather than the silhouette wording. A null logDetail is
            // passed on unchanged.
            string detail = string.IsNullOrWhiteSpace(reason)
                ? "scale person unavailable"
                : reason.Replace('\r', ' ').Replace('\n', ' ').Trim().TrimEnd('.');
            string text = "Scale person: " + detail + "; not shown";
            FailureNotice.Report(NoticeThing, text, logDetail);
            return text;
        }

        public static void ClearNotice()
        {
            FailureNotice.Clear(NoticeThing);
        }
    }
}
