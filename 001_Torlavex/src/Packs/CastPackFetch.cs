/*
 * Downloads the packs a numbered cast member plays and tracks each download so a card can show it.
 * Ensure compares the member's pack ids with what the device holds, stores a Fetch under the
 * member's key and starts Run. Run awaits the download and records either the elapsed time or the
 * failure with the byte position it stopped at. Line and Reason turn that stored Fetch into the
 * card's text. The injectable delegates decide whether streaming is on, which catalog is used and
 * how downloads are made; Reset restores them and forgets every stored fetch.
 */
namespace Torlavex.Packs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;
    using UnityEngine;
    using Debug = UnityEngine.Debug;

    /// <summary>
    /// Downloads the packs a cast member plays, one fetch per member, and gives
    /// a card's line for its progress or its failure.
    /// </summary>
    public static class CastPackFetch
    {
        /// <summary>
        /// One member's download: the sizes it set out to fetch and its running task. After it ends
        /// it holds either Seconds alone, or Seconds with Failure and FailedAt.
        /// </summary>
        public sealed class Fetch
        {
            public int Member;
            public PackDownloads Downloads;
            public Task Task;
            public long MissingBytes;
            public int MissingFiles;
            public string Failure;
            public double Seconds;
            /// <summary>
            /// The progress pair captured when the download threw, so the failure line can still
            /// show how far it got.
            /// </summary>
            internal (long Bytes, long Total) FailedAt;

            /// <summary>
            /// A fetch whose Task has not been assigned yet counts as done.
            /// </summary>
            public bool Done => Task == null || Task.IsCompleted;
            public bool Succeeded => Done && Failure == null;
            /// <summary>
            /// Starts when the Fetch is built, so Seconds covers the whole download from Ensure
            /// onward.
            /// </summary>
            internal readonly Stopwatch Clock = Stopwatch.StartNew();
        }

        /// <summary>
        /// The latest fetch per member key, finished or failed ones included. It stays until Ensure
        /// replaces a finished one or Reset clears it.
        /// </summary>
        static readonly Dictionary<int, Fetch> fetches = new Dictionary<int, Fetch>();

        /// <summary>Tests may inject downloads, the catalog and the recompression
        /// step, so no local bundle lengthens a test.</summary>
        public static System.Func<bool> AppDownloads = () => PackAssets.Downloads;
        public static System.Func<PackCatalog> Catalog = () => PackAssets.Catalog;
        public static System.Func<PackCatalog, PackDownloads> NewDownloads =
            catalog => new PackDownloads(catalog);
        public static System.Func<string, string, Task> Recompress = PackDownloads.RecompressToLz4;

        static int MemberOf(int number)
        {
            // Numbers up to 100 are their own key; above that only the remainder by 100 counts, so
            // 205 and 5 share the key 5 and 200 maps to 0.
            return number <= 100 ? number : number % 100;
        }

        /// <summary>The pack ids a member plays, or nothing when the app does not
        /// stream or has no catalog.</summary>
        public static List<string> PackIds(int number)
        {
            if (!AppDownloads()) return new List<string>();
            var catalog = Catalog();
            return catalog == null ? new List<string>() : PackNeeds.CastPackIds(catalog, number);
        }

        /// <summary>The bundles a member plays that are not on the device.</summary>
        public static List<PackCatalog.Bundle> Missing(int number)
        {
            var ids = PackIds(number);
            if (ids.Count == 0) return new List<PackCatalog.Bundle>();
            // Catalog is read again here, and every call builds a fresh downloads object.
            return NewDownloads(Catalog()).Missing(ids);
        }

        /// <summary>True when everything the member plays is on the device:
        /// nothing to fetch and no card for it to show.</summary>
        public static bool OnDevice(int number)
        {
            return Missing(number).Count == 0;
        }

        /// <summary>Starts the member's missing packs; null when there is nothing
        /// to do. One fetch per member at a time: a countdown that is counting
        /// again finds the same fetch rather than a second one.</summary>
        public static Fetch Ensure(int number)
        {
            int member = MemberOf(number);
            // A running fetch is handed back. A finished one, failed or not, falls through and is
            // replaced, which is how choosing again retries.
            if (fetches.TryGetValue(member, out var existing) && !existing.Done) return existing;

            var ids = PackIds(number);
            if (ids.Count == 0) return null;
            var downloads = NewDownloads(Catalog());
            var missing = downloads.Missing(ids);
            if (missing.Count == 0)
            {
                Debug.Log($"Cast packs: member #{number}: on the device (cache hit, 0 bytes, 0 files).");
                return null;
            }

            var fetch = new Fetch
            {
                Member = member,
                Downloads = downloads,
                MissingFiles = missing.Count,
                MissingBytes = missing.Sum(b => b.DownloadBytes),
            };
            // Stored before Run starts, so Of and Line already find it, and Run's catch writes
            // into the same object the card reads.
            fetches[member] = fetch;
            fetch.Task = Run(fetch, number, ids);
            return fetch;
        }

        public static Fetch Of(int number)
        {
            return fetches.TryGetValue(MemberOf(number), out var fetch) ? fetch : null;
        }

        static async Task Run(Fetch fetch, int number, List<string> ids)
        {
            try
            {
                await fetch.Downloads.EnsureAsync(ids, Recompress);
                fetch.Seconds = fetch.Clock.Elapsed.TotalSeconds;
                Debug.Log($"Cast packs: member #{number}: {fetch.MissingBytes / (1024d * 1024):0.0} MB " +
                          $"in {fetch.MissingFiles} files, v3 after {fetch.Seconds:0.0} s.");
            }
            catch (Exception error)
            {
                fetch.Seconds = fetch.Clock.Elapsed.TotalSeconds;
                fetch.FailedAt = fetch.Downloads.Progress;
                // When the downloads object has no total yet, the failure is shown as none of the
                // missing bytes done.
                if (fetch.FailedAt.Total <= 0) fetch.FailedAt = (0, fetch.MissingBytes);
                fetch.Failure = Reason(error);
                Debug.LogWarning($"Cast packs: member #{number}'s packs did not download after {fetch.Seconds:0.0} s: {error.Message}");
            }
        }

        /// <summary>The card's reason for a failed download. When every attempt
        /// reported the same problem, that problem is named once with the hosts
        /// that gave it rather than once per attempt.</summary>
        public static string Reason(Exception error)
        {
            // Anything but a PackException with at least one attempt falls back to the exception's
            // own message.
            if (!(error is PackException p) || p.Attempts.Count == 0) return error.Message;
            var hosts = p.Attempts.Select(a => a.Host).Distinct().ToList();
            var problems = p.Attempts.Select(a => a.Problem).Distinct().ToList();
            // Example: attempts timing out at hosts a and b give "Label: timeout at every host (a,
            // b)"; a single host gives "its only host".
            if (problems.Count == 1)
                return $"{p.Label}: {problems[0]} at " +
                       $"{(hosts.Count == 1 ? "its only host" : "every host")} ({string.Join(", ", hosts)})";
            // Mixed problems list each distinct attempt text once, in the order first seen.
            return p.Label + ": " + string.Join("; ", p.Attempts.GroupBy(a => a.ToString())
                .Select(g => g.Key));
        }

        /// <summary>The card's line for a member's fetch: its progress, its wait or
        /// its failure; null when there is nothing to show.</summary>
        public static string Line(int number, string what = null)
        {
            var fetch = Of(number);
            if (fetch == null) return null;
            // A failure wins over everything else and stays shown until Ensure replaces the fetch.
            // Dropping the first "Downloading ".Length characters of LineFor's line leaves its
            // counts to follow "Download failed".
            if (fetch.Failure != null) return "Download failed" +
                    PackDownloads.LineFor("", fetch.FailedAt.Bytes, fetch.FailedAt.Total)
                        .Substring("Downloading ".Length) + " · choose again to retry";
            // A fetch that finished successfully shows nothing.
            if (fetch.Done) return null;
            var (bytes, total) = fetch.Downloads.Progress;
            // Before the download reports a total, the line counts from zero against the bytes
            // Ensure found missing.
            if (total <= 0) { bytes = 0; total = fetch.MissingBytes; }
            if (fetch.Downloads.Waiting != null)
                return (string.IsNullOrEmpty(what) ? "" : what + ": ") +
                       PackDownloads.WaitingLineFor(bytes, total);
            return string.IsNullOrEmpty(what)
                ? "Downloading" + PackDownloads.LineFor("", bytes, total).Substring("Downloading ".Length)
                : PackDownloads.LineFor(what, bytes, total);
        }

        /// <summary>
        /// Running fetches are not stopped; they keep writing into Fetch objects that are no longer
        /// stored here.
        /// </summary>
        public static void Reset()
        {
            fetches.Clear();
            AppDownloads = () => PackAssets.Downloads;
            Catalog = () => PackAssets.Catalog;
            NewDownloads = catalog => new PackDownloads(catalog);
            Recompress = PackDownloads.RecompressToLz4;
        }
    }
}
