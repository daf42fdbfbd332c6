/*
 * Holds one latest report per owner key in a shared dictionary: Report stamps the body with its
 * key and the current frame, overwriting earlier reports. Collect, called once per frame, copies
 * recent bodies into the caller's list and purges long-silent keys. Forget and Clear remove
 * entries at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live {
    /// <summary>
    /// The single broadcast point for "what's out there where you stand on the planet."
    ///
    /// Celestial systems (planet, moons, stars, sun, atmosphere) call Report() each frame with
    /// a bearing + distance + size. The cockpit radar reads Collect() once per frame to get
    /// every body that reported recently.
    ///
    /// Reports carry an owner key (typically the GameObject). Only reports from the last few
    /// frames are handed out, and entries that have not reported for a longer while are
    /// dropped, so destroyed bodies vanish without coordination.
    /// </summary>
    public static class AmbientSpace {
        /// <summary>
        /// A report made at frame 100 is handed out by Collect at frames 100 through 102.
        /// </summary>
        private const int ReportTTLFrames = 2;
        /// <summary>
        /// Entries older than the TTL but within this limit are neither returned nor removed; a
        /// frame-100 report is evicted from frame 161 on.
        /// </summary>
        private const int StaleEvictFrames = 60;

        private static readonly Dictionary<object, (AmbientBody body, int frame)> reported =
            new Dictionary<object, (AmbientBody, int)>();
        /// <summary>
        /// Scratch list for keys to evict, because the dictionary cannot be modified while it is
        /// enumerated.
        /// </summary>
        private static readonly List<object> stale = new List<object>();

        public static void Report(object key, AmbientBody body) {
            body.key = key;
            reported[key] = (body, Time.frameCount);
        }

        public static void Forget(object key) {
            reported.Remove(key);
        }

        /// <summary>
        /// Snapshot live (within TTL) reports into a caller-owned list. The caller reuses
        /// the same list across frames; we clear it before filling. Entries silent for too
        /// long are removed from the registry. Optionally sorts by position so the ordering
        /// is deterministic.
        /// </summary>
        public static void Collect(List<AmbientBody> into, bool sort = true) {
            into.Clear();
            int now = Time.frameCount;
            stale.Clear();
            foreach ((object key, (AmbientBody body, int frame) entry) in reported) {
                if (now - entry.frame <= ReportTTLFrames) {
                    into.Add(entry.body);
                } else if (now - entry.frame > StaleEvictFrames) {
                    stale.Add(key);
                }
            }
            for (int i = 0; i < stale.Count; ++i)
                reported.Remove(stale[i]);
            if (!sort) return;
            // Orders by x, breaking ties on y; List.Sort is unstable, so bodies equal in both have
            // no fixed order.
            into.Sort((a, b) => {
                if (a.position.x != b.position.x) return a.position.x.CompareTo(b.position.x);
                return a.position.y.CompareTo(b.position.y);
            });
        }

        /// <summary>
        /// Wipe all reports.
        /// </summary>
        public static void Clear() {
            reported.Clear();
        }
    }
}
