/*
 * Detects a newer installed kit and shows a restart banner. NewBuildReady takes the running kit
 * folder five levels above the data path and requires its parent to be named "versions". It then
 * reads the first line of a CURRENT file there and returns that name only if it passes KitName, is
 * not the running kit and exists as a folder. TickBuildReady runs this check on a background Task
 * at most once a minute and collects the result on a later frame. It changes the banner, its
 * tooltip and the dirty flag only when the answer changes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud
    {
        /// <summary>A test can replace Application.dataPath with the isolated running kit.</summary>
        public string? BuildReadyDataPathForTest { get; set; }

        /// <summary>The banner's one test door.</summary>
        public Label BuildReadyForTest => buildReady;

        /// <summary>
        /// Climbs five levels. For example, "/r/versions/K/a/b/c/d/e" resolves to "/r/versions/K".
        /// Null or empty input gives null.
        /// </summary>
        public static string? RunningKitFolder(string? dataPath)
            => string.IsNullOrEmpty(dataPath)
                ? null
                : Path.GetFullPath(Path.Combine(dataPath, "..", "..", "..", "..", ".."));

        /// <summary>
        /// The kit name that CURRENT points at when it is not the running kit, or null.
        /// <paramref name="dataPath"/> is the running kit's Application.dataPath.
        /// </summary>
        public static string? NewBuildReady(string? dataPath)
        {
            try
            {
                string? mine = RunningKitFolder(dataPath);
                if (mine == null) return null;
                string? home = Path.GetDirectoryName(mine);
                // Only kits placed directly inside a folder named exactly "versions" are
                // considered.
                if (Path.GetFileName(home) != "versions") return null;
                string current = Path.Combine(home!, "CURRENT");
                if (!File.Exists(current)) return null;
                using var r = new StreamReader(current);
                // Only the first line of CURRENT is read, with surrounding whitespace trimmed.
                string? name = r.ReadLine()?.Trim();
                // Rejects an empty name, a name KitName does not match, and the running kit's own
                // folder name.
                if (string.IsNullOrEmpty(name) || !KitName.IsMatch(name) || name == Path.GetFileName(mine))
                    return null;
                // The named kit must also exist as a sibling folder; otherwise no banner.
                return Directory.Exists(Path.Combine(home!, name)) ? name : null;
            }
            catch (Exception)
            {
                // The link is optional chrome.
                return null;
            }
        }

        void BuildBuildReady(VisualElement parent)
        {
            // First child of its parent.
            buildReady = Text(parent, "New build ready: restart", "build-ready", "mono", "hidden");
            // Position picking lets the banner receive pointer events, such as hovering for its
            // tooltip.
            buildReady.pickingMode = PickingMode.Position;
            parent.Insert(0, buildReady);
        }

        /// <summary>
        /// Polled once a minute on a background task, one Task at a time; a read racing a swap
        /// is caught by NewBuildReady's own try and answers null for one minute.
        /// </summary>
        void TickBuildReady()
        {
            if (buildReady == null) return;
            // In staging builds the banner stays hidden unless a test has supplied its own data
            // path.
            if (BuildInfo.Staging != null && BuildReadyDataPathForTest == null)
            {
                Show(buildReady, false);
                return;
            }
            // A finished task is consumed once. A faulted or cancelled run counts as null, and
            // clearing buildCheck allows the next run to start.
            if (buildCheck is { IsCompleted: true } done)
            {
                string? ready = done.Status == TaskStatus.RanToCompletion ? done.Result : null;
                buildCheck = null;
                // Banner, tooltip and dirty are touched only when the answer differs from the one
                // already shown.
                if (ready != shownBuildReady)
                {
                    shownBuildReady = ready;
                    Show(buildReady, ready != null);
                    buildReady.tooltip = ready != null ? Tips.BuildReady(ready) : null;
                    dirty = true;
                }
            }
            // A new check starts only when none is in flight and the minute has passed. The
            // deadline is set before the task starts.
            if (buildCheck == null && Time.unscaledTime >= nextBuildCheck)
            {
                nextBuildCheck = Time.unscaledTime + BuildReadySeconds;
                // Application.dataPath is read here on the main thread; only the resulting string
                // goes to the worker.
                string? paths = BuildReadyDataPathForTest ?? Application.dataPath;
                buildCheck = Task.Run(() => NewBuildReady(paths));
            }
        }

        /// <summary>Test hook: forget the clock so the next tick re-reads (also resyncs after a
        /// test rewrites CURRENT, without waiting out the minute).</summary>
        public void CheckBuildReadyNowForTest() => nextBuildCheck = 0f;
    }
}
