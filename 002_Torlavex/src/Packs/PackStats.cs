/*
 * Keeps a bounded ledger of finished downloads and three counters, all under one lock. PackQueue
 * reports each counted completion through Downloaded, and each prefetch a reader came to wait on
 * through Joined. Hit records a bundle an open found already downloaded, and is checked against
 * the set of prefetched bundles to count prefetches that arrived in time. Reset clears everything
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torlavex.Packs
{
    /// <summary>
    /// How the downloads went, recorded unconditionally: which bundle came from which
    /// host, at what priority, and how long it took.
    /// </summary>
    public static class PackStats
    {
        static readonly object gate = new object();
        static readonly List<Download> downloads = new List<Download>();
        /// <summary>
        /// Holds bundles whose first request was a prefetch; unlike the ledger, this set is never
        /// trimmed.
        /// </summary>
        static readonly HashSet<string> prefetched = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds bundles already counted as hits, so each one counts once until Reset.
        /// </summary>
        static readonly HashSet<string> counted = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>How one bundle was obtained.</summary>
        public sealed class Download
        {
            public string Bundle;
            public string Host;
            public string Priority;
            public long Bytes;
            public float Seconds;
            public bool Prefetched;
        }

        public static List<Download> Downloads
        {
            // Returns a copy, so callers can iterate while new downloads arrive.
            get { lock (gate) return downloads.ToList(); }
        }

        /// <summary>How many distinct bundles an open found already downloaded.</summary>
        public static int Hits { get { lock (gate) return hits; } }
        static int hits;

        /// <summary>Of those, how many had been fetched by a prefetch.</summary>
        public static int ReadyInTime { get { lock (gate) return readyInTime; } }
        static int readyInTime;

        /// <summary>How many queued prefetches were asked for again by a reader that
        /// then had to wait on them.</summary>
        public static int Late { get { lock (gate) return late; } }
        static int late;

        /// <summary>Start with a clean ledger.</summary>
        public static void Reset()
        {
            lock (gate)
            {
                downloads.Clear();
                prefetched.Clear();
                counted.Clear();
                late = hits = readyInTime = 0;
            }
        }

        internal static void Downloaded(PackQueue.Job job)
        {
            lock (gate)
            {
                // Both Priority and Prefetched come from FirstPriority, so a prefetch that a
                // reader later waited on is still recorded as prefetched.
                downloads.Add(new Download
                {
                    Bundle = job.Bundle,
                    Host = HostName(job.Host),
                    Priority = job.FirstPriority.ToString().ToLowerInvariant(),
                    Bytes = job.Bytes,
                    Seconds = job.Seconds,
                    Prefetched = job.FirstPriority == PackPriority.Prefetch,
                });
                // Right after this, entries beyond 400 are dropped oldest first.
                if (job.FirstPriority == PackPriority.Prefetch) prefetched.Add(job.Bundle);
                while (downloads.Count > 400) downloads.RemoveAt(0);
            }
        }

        internal static void Hit(string bundle)
        {
            lock (gate)
            {
                if (!counted.Add(bundle)) return;
                hits++;
                // A hit counts as ready in time only if a prefetch download of that bundle was
                // recorded before its first hit.
                if (prefetched.Contains(bundle)) readyInTime++;
            }
        }

        internal static void Joined() { lock (gate) late++; }

        /// <summary>The authority of a URL, or "device" when there was no host.</summary>
        public static string HostName(string host)
        {
            // An absolute URL gives host and port without scheme or path, and any other string
            // comes back unchanged.
            if (string.IsNullOrEmpty(host)) return "device";
            return Uri.TryCreate(host, UriKind.Absolute, out Uri u) ? u.Authority : host;
        }

    }
}
