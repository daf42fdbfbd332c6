/*
 * Works out how a grown-trees catalog load ends up from the command-line flag, the explicit and
 * default folders, and whether this is an editor run. It then either parses index.json or picks a
 * quiet or reported outcome. The checks run in a fixed order: a missing or stranded flag path, an
 * empty folder setting, an index path that is a directory, an index file that parses, an explicit
 * empty folder, an editor run, and finally a missing-index report. Every path either calls
 * FailureNotice.Report or clears the notice under NoticeThing, so a success or a quiet outcome
 * removes a notice left by an earlier failed load. Each path also returns a Result carrying its
 * Outcome and user-facing message.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// Pure load-or-report rules for a Tree Viewer grown-trees catalog. The MonoBehaviour
    /// owns resolver fallback, file reads, geometry decode, and the notice hook.
    /// </summary>
    public static class TreeCatalogLoader
    {
        /// <summary>Shared with <see cref="StagedPlantLoader"/> so the build scene keeps
        /// the grown-trees notice separate from built-shrubs and canopies.</summary>
        public const string NoticeThing = "tree-catalog";

        /// <summary>
        /// The Quiet outcomes clear the notice and write only a Debug.Log line; the Reported
        /// outcomes raise a notice through FailureNotice.Report.
        /// </summary>
        public enum Outcome
        {
            Loaded,
            /// <summary>Empty folder passed with -viewerTrees; intentionally quiet.</summary>
            QuietEmptyDevFolder,
            /// <summary>Editor, no dev flag; Packages default must not raise a notice.</summary>
            QuietEditorDefault,
            MissingReported,
            UnreadableReported,
        }

        /// <summary>
        /// Catalog is only set on Loaded. Folder is the full path on Loaded and the folder as given
        /// on the other outcomes, or empty when there was none.
        /// </summary>
        public readonly struct Result<T>
        {
            public readonly T Catalog;
            public readonly Outcome Outcome;
            public readonly string Folder;
            public readonly string IndexPath;
            public readonly string Message;

            public Result(T catalog, Outcome outcome, string folder, string indexPath, string message)
            {
                Catalog = catalog;
                Outcome = outcome;
                Folder = folder;
                IndexPath = indexPath;
                Message = message;
            }
        }

        /// <param name="explicitFlagPassed"><c>-viewerTrees</c> was on the command line.</param>
        /// <param name="defaultFolder">Kit StreamingAssets default; empty in the Packages kit.</param>
        /// <param name="isEditor">Editor run; a missing default folder stays quiet.</param>
        /// <param name="parseIndex">Pure index to catalog; runs only when the file exists.</param>
        public static Result<T> LoadOrReport<T>(
            bool explicitFlagPassed,
            string explicitFolder,
            string defaultFolder,
            bool isEditor,
            Func<JObject, string, T> parseIndex)
            where T : class
        {
            // Checked before any file is touched, so a null parser throws even when no index
            // exists.
            if (parseIndex == null) throw new ArgumentNullException(nameof(parseIndex));

            // A null explicitFolder leaves path null, which the checks below treat as empty.
            string path = explicitFolder?.Trim();
            // A bare flag can leave the next flag read as the folder; a path that starts
            // with '-' and exists neither as folder nor file counts as a missing path.
            bool strandedFlag = !string.IsNullOrEmpty(path) && path.StartsWith("-", StringComparison.Ordinal) &&
                !Directory.Exists(path) && !File.Exists(path);
            // Without the flag the explicit folder is ignored, even if one was given.
            if (explicitFlagPassed && (string.IsNullOrWhiteSpace(path) || strandedFlag))
            {
                string diagnostic = strandedFlag
                    ? "-viewerTrees followed by flag '" + path + "' without a folder path"
                    : "-viewerTrees passed without a folder path";
                FailureNotice.Report(NoticeThing,
                    "This Tree Viewer has no grown trees (-viewerTrees path missing). " +
                    "Showing the game's tree only.",
                    diagnostic);
                return new Result<T>(
                    default,
                    Outcome.MissingReported,
                    "",
                    "",
                    "This Tree Viewer has no grown trees (-viewerTrees path missing). Showing the game's tree only.");
            }

            // When the flag is passed, path cannot be blank here because that case has already
            // returned.
            string folder = explicitFlagPassed
                ? path
                : (defaultFolder ?? "").Trim();

            if (string.IsNullOrEmpty(folder))
            {
                // When the flag is passed the folder is never empty at this point, so the report
                // below only covers a non-editor run with an empty default folder.
                if (isEditor && !explicitFlagPassed)
                {
                    FailureNotice.Clear(NoticeThing);
                    Debug.Log("Tree viewer: no grown trees folder configured in editor; the list shows the game's tree only.");
                    return new Result<T>(
                        default,
                        Outcome.QuietEditorDefault,
                        "",
                        "index.json",
                        "Tree viewer: no grown trees folder configured in editor; the list shows the game's tree only.");
                }

                FailureNotice.Report(NoticeThing,
                    "This Tree Viewer has no grown trees (index.json missing). " +
                    "Showing the game's tree only.",
                    "default grown-trees folder is empty");
                return new Result<T>(
                    default,
                    Outcome.MissingReported,
                    "",
                    "index.json",
                    "This Tree Viewer has no grown trees (index.json missing). Showing the game's tree only.");
            }

            string indexPath = Path.Combine(folder, "index.json");
            // File.Exists is false for a directory, so without this check a directory named
            // index.json would be reported as a missing file.
            if (Directory.Exists(indexPath))
            {
                string message = FormatUnreadableMessage(indexPath, "index.json is a directory");
                FailureNotice.Report(NoticeThing, message, indexPath + " is a directory, not a file");
                return new Result<T>(default, Outcome.UnreadableReported, folder, indexPath, message);
            }

            if (File.Exists(indexPath))
            {
                try
                {
                    // Read errors, malformed JSON, the checks below, and any exception thrown by
                    // parseIndex all end in the catch as UnreadableReported.
                    var doc = JObject.Parse(File.ReadAllText(indexPath));
                    var items = doc["genomes"] as JArray;
                    if (items == null)
                        throw new InvalidDataException("index.json is missing a 'genomes' array");
                    if (items.Count == 0)
                        throw new InvalidDataException("index.json lists no grown trees");

                    // The parser gets the absolute folder, and only a successful Result carries
                    // that absolute path.
                    string full = Path.GetFullPath(folder);
                    var catalog = parseIndex(doc, full);
                    if (catalog == null)
                        throw new InvalidDataException("catalog parser returned null");

                    FailureNotice.Clear(NoticeThing);
                    return new Result<T>(catalog, Outcome.Loaded, full, indexPath, null);
                }
                catch (Exception ex)
                {
                    string message = FormatUnreadableMessage(indexPath, ex.Message);
                    FailureNotice.Report(NoticeThing, message, ex.GetType().Name + ": " + ex.Message);
                    return new Result<T>(default, Outcome.UnreadableReported, folder, indexPath, message);
                }
            }

            // From here on index.json does not exist. Only an explicit folder that exists and
            // holds nothing at all stays quiet; a non-empty or missing explicit folder falls
            // through to the missing-index report.
            if (explicitFlagPassed)
            {
                if (Directory.Exists(folder))
                {
                    try
                    {
                        // Listing the folder can throw, for example when access is denied; that is
                        // reported as unreadable rather than missing.
                        bool empty = !Directory.EnumerateFileSystemEntries(folder).Any();
                        if (empty)
                        {
                            FailureNotice.Clear(NoticeThing);
                            string quiet = "Tree viewer: no grown trees in empty folder " + folder +
                                " (-viewerTrees); the list shows the game's tree only.";
                            Debug.Log(quiet);
                            return new Result<T>(default, Outcome.QuietEmptyDevFolder, folder, indexPath, quiet);
                        }
                    }
                    catch (Exception ex)
                    {
                        string message = FormatUnreadableMessage(folder, ex.Message);
                        FailureNotice.Report(NoticeThing, message, ex.GetType().Name + ": " + ex.Message);
                        return new Result<T>(default, Outcome.UnreadableReported, folder, indexPath, message);
                    }
                }
            }
            else if (isEditor)
            {
                FailureNotice.Clear(NoticeThing);
                string quiet = "Tree viewer: no grown trees in " + folder + " (editor run); the list shows the game's tree only.";
                Debug.Log(quiet);
                return new Result<T>(default, Outcome.QuietEditorDefault, folder, indexPath, quiet);
            }

            string reminder =
                "This Tree Viewer has no grown trees (" + indexPath + " missing). " +
                "Showing the game's tree only.";
            // The log detail tells apart a non-empty folder, a path that is a file, and a path
            // that does not exist; without the flag it names the default catalog.
            string diagnosticSource = explicitFlagPassed
                ? (Directory.Exists(folder)
                    ? "non-empty -viewerTrees folder lacks index.json"
                    : File.Exists(folder)
                        ? "-viewerTrees points to a file, not a folder"
                        : "-viewerTrees folder does not exist")
                : "default kit catalog index.json is missing";
            FailureNotice.Report(NoticeThing, reminder, diagnosticSource);
            return new Result<T>(default, Outcome.MissingReported, folder, indexPath, reminder);
        }

        /// <summary>One line, no paths doubled in the console tail; callers log the raw
        /// exception separately.</summary>
        static string FormatUnreadableMessage(string path, string reason)
        {
            // Line breaks become spaces and trailing dots are trimmed so the sentence ends with
            // one dot. For example, "Bad token.\r\n" becomes "...grown trees (path): Bad token.
            // Showing the game's tree only."
            string detail = string.IsNullOrWhiteSpace(reason)
                ? "unreadable file"
                : reason.Replace('\r', ' ').Replace('\n', ' ').Trim().TrimEnd('.');
            return "This Tree Viewer could not read grown trees (" + path + "): " + detail +
                ". Showing the game's tree only.";
        }
    }
}
